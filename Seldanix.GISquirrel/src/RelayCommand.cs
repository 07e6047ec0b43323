using System;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// A command whose sole purpose is to relay its functionality to other objects by inverting the
	/// code delegation; instead of defining the functionality in the command, the functionality is defined by
	/// other objects which register themselves with the command.
	/// </summary>

	[ComVisible(false)]
	public class RelayCommand : ICommand
	{
		#region Fields

		/// <summary>
		/// Never null after construction, because the constructor rejects a null action.
		/// </summary>
		readonly Action<object> _execute;
		/// <summary>
		/// May be null, which means the command can always execute.
		/// </summary>
		readonly Predicate<object> _canExecute;

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of <see cref="RelayCommand"/> that can always execute.
		/// </summary>
		/// <param name="execute">
		/// The execution logic.
		/// </param>
		/// <exception cref="ArgumentNullException">If the <paramref name="execute"/> argument is null.</exception>
		public RelayCommand(Action<object> execute) : this(execute, null)
		{
		} // RelayCommand

		/// <summary>
		/// Initializes a new instance of <see cref="RelayCommand"/>.
		/// </summary>
		/// <param name="execute">The execution logic.</param>
		/// <param name="canExecute">The execution status logic.</param>
		/// <exception cref="ArgumentNullException">If the <paramref name="execute"/> argument is null.</exception>
		public RelayCommand(Action<object> execute, Predicate<object> canExecute)
		{
			if (execute == null)
				throw new ArgumentNullException("execute");

			_execute = execute;
			_canExecute = canExecute;
		} // RelayCommand
		#endregion

		#region ICommand support

		/// <summary>
		/// Returns true if the command is able to execute, and false otherwise.
		/// </summary>
		public bool CanExecute(object parameter)
		{
			return _canExecute == null || _canExecute(parameter);
		} // CanExecute

		/// <summary>
		/// Occurs when changes occur that affect whether or not the command should execute.
		/// Internally, this merely maps to CommandManager.RequerySuggested of the underlying command system.
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			// Handlers go to CommandManager.RequerySuggested, which WPF raises by itself after
			// input and focus changes. Call CommandManager.InvalidateRequerySuggested to force a
			// re-query. The manager holds handlers weakly, so subscribers must keep their delegate
			// alive.
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		} // CanExecuteChanged

		/// <summary>
		/// Executes the <see cref="RelayCommand"/> on the current command target.
		/// </summary>
		public void Execute(object parameter)
		{
			// The predicate is not consulted here, so direct callers bypass CanExecute.
			_execute(parameter);
		} // Execute
		#endregion
	} // RelayCommand
} // Seldanix.GISquirrel
