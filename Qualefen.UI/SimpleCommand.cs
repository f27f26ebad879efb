using System;
using System.Windows.Input;

namespace Qualefen.UI
{
    /// <summary>
    /// A command that runs an action when its condition (if it has one) holds. Call
    /// <see cref="RaiseCanExecuteChanged"/> when the condition may have changed.
    /// </summary>
    public class SimpleCommand : ICommand
    {
        private readonly Action m_execute;
        private readonly Func<bool> m_canExecute;

        public SimpleCommand(Action execute)
            : this(execute, null)
        {
        }

        public SimpleCommand(Action execute, Func<bool> canExecute)
        {
            m_execute = execute ?? throw new ArgumentNullException(nameof(execute));
            m_canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => m_canExecute == null || m_canExecute();

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                m_execute();
            }
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A command that runs an action on its parameter when its condition (if it has one) holds
    /// for that parameter.
    /// </summary>
    public class SimpleCommand<TParameter> : ICommand
    {
        private readonly Action<TParameter> m_execute;
        private readonly Func<TParameter, bool> m_canExecute;

        public SimpleCommand(Action<TParameter> execute)
            : this(execute, null)
        {
        }

        public SimpleCommand(Action<TParameter> execute, Func<TParameter, bool> canExecute)
        {
            m_execute = execute ?? throw new ArgumentNullException(nameof(execute));
            m_canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => m_canExecute == null || m_canExecute(Cast(parameter));

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                m_execute(Cast(parameter));
            }
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        private static TParameter Cast(object parameter) => parameter == null ? default(TParameter) : (TParameter)parameter;
    }
}
