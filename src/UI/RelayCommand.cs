using System;
using System.Windows.Input;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>Comando de los botones de la cinta: ejecuta la acción que recibe.</summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object?> _accion;

        public RelayCommand(Action<object?> accion) => _accion = accion;

        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _accion(parameter);
    }
}
