/*
 * Base plumbing for view models: Set writes a backing field and raises PropertyChanged only when
 * the value changes, RelayCommand turns delegates into an ICommand whose enablement is rechecked
 * on WPF requery events, and ChangelogEntry holds a dated title with its items.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>Small shared bases for the ViewModels (no MVVM framework dependency).</summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The default comparer handles nulls and value types; equal values return false with
            // no event, so bindings are not refreshed needlessly.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    /// <summary>Minimal ICommand bridge for buttons.</summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Subscribers join the global RequerySuggested event, so WPF re-queries CanExecute
            // after input or focus changes without an explicit raise.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// A null predicate means the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);
    }

    /// <summary>Dated list of changelog highlights.</summary>
    public class ChangelogEntry
    {
        public string Date { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Starts empty, so callers can add items without a null check.
        /// </summary>
        public System.Collections.Generic.List<string> Items { get; set; } = new System.Collections.Generic.List<string>();
    }
}
