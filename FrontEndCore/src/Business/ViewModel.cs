/*
 * Provides the base for the window models and their commands. Set stores a value and raises
 * PropertyChanged, and the event goes through InvokeOnUI when one is set. Command wraps a
 * synchronous or asynchronous delegate so that bindings can run it and code can await it.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace FrontEnd.Business;

/// <summary>
/// Base of the window models: change notices go through InvokeOnUI; setting DialogResult closes the window.
/// </summary>
public abstract class ViewModel : INotifyPropertyChanged
{
	private bool? _dialogResult;

	public event PropertyChangedEventHandler? PropertyChanged;

	public Action<Action>? InvokeOnUI { get; set; }

	public bool? DialogResult { get => _dialogResult; protected set => Set(ref _dialogResult, value); }

	protected void OnPropertyChanged([CallerMemberName] string? name = null)
	{
		var handler = this.PropertyChanged;
		if (handler == null)
		{
			return;
		}
		if (this.InvokeOnUI != null)
		{
			// The handler is read once, before it is passed to the UI dispatcher.
			this.InvokeOnUI(() => handler(this, new PropertyChangedEventArgs(name)));
		}
		else
		{
			handler(this, new PropertyChangedEventArgs(name));
		}
	}

	protected void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
	{
		// The event is raised even when the new value equals the old one.
		field = value;
		OnPropertyChanged(name);
	}
}

/// <summary>
/// A window command; ExecuteAsync lets the caller wait for it.
/// </summary>
public class Command : ICommand
{
	private readonly Func<Task> _execute;

	public Command(Func<Task> execute)
	{
		_execute = execute;
	}

	/// <summary>
	/// A synchronous action becomes a task that has already completed once the action returns.
	/// </summary>
	public Command(Action execute) : this(() => { execute(); return Task.CompletedTask; })
	{
	}

	/// <summary>
	/// Can-execute never changes, because CanExecute always returns true.
	/// </summary>
	public event EventHandler? CanExecuteChanged { add { } remove { } }

	public bool CanExecute(object? parameter) => true;

	/// <summary>
	/// Bindings do not wait for the task, and nothing here observes its exceptions; ExecuteAsync
	/// lets code await them.
	/// </summary>
	public void Execute(object? parameter) => _ = ExecuteAsync();

	public Task ExecuteAsync() => _execute();
}
