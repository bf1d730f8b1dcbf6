/*
 * Supplies shared pieces for bound windows. It provides a base class that hands property-change
 * notifications to the thread that built the object, a command made from two delegates,
 * message-box choices that map value for value onto Windows Forms, and named strings from the
 * program's resources. Derived view models call OnPropertyChanged after each change. The only
 * state kept is the captured context and each command's two delegates.
 */
using System;
using System.ComponentModel;
using System.Resources;
using System.Threading;
using System.Windows.Input;

namespace BasicControlLib
{
    /// <summary>
    /// Raises PropertyChanged on the synchronization context of the thread that created the
    /// object, synchronously, so that a window bound to it may be set from any thread; directly
    /// where that thread has none.
    /// </summary>
    public abstract class SafeNotifyPropertyChanged : INotifyPropertyChanged
    {
        /// <summary>
        /// Read by the field initializer, so it holds the context of the thread running the
        /// constructor; build the object on the window's thread or notifications won't be
        /// marshalled there.
        /// </summary>
        private readonly SynchronizationContext m_Context = SynchronizationContext.Current;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copied once so that a handler removed on another thread after the null check cannot
            // make the call fail.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null)
            {
                return;
            }
            var args = new PropertyChangedEventArgs(propertyName);
            if (m_Context == null)
            {
                handler(this, args);
            }
            else
            {
                // Send waits until the handlers have run on the context's thread, so the property
                // setter returns only after the window has been told.
                m_Context.Send(state => handler(this, args), null);
            }
        }
    }

    public interface IUICommand : ICommand
    {
        string DisplayText { get; set; }
        string Name { get; set; }
    }

    public class GeneralCommand : IUICommand
    {
        private readonly Action<object> m_Execute;
        private readonly Func<object, bool> m_CanExecute;

        /// <summary>
        /// Neither delegate is checked, so both must be non-null before CanExecute or Execute is
        /// called.
        /// </summary>
        public GeneralCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            m_Execute = execute;
            m_CanExecute = canExecute;
        }

        public string DisplayText { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Never raised: the window asks CanExecute again whenever the view model changes.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // Handlers that are added are dropped, so subscribing keeps no reference to the
            // subscriber.
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return m_CanExecute(parameter);
        }

        public void Execute(object parameter)
        {
            m_Execute(parameter);
        }
    }

    public enum MessageBoxButton
    {
        /// <summary>
        /// Each member equals its Windows Forms value, so Show converts with a plain cast and no
        /// table.
        /// </summary>
        OK = System.Windows.Forms.MessageBoxButtons.OK
    }

    public enum MessageBoxImage
    {
        Error = System.Windows.Forms.MessageBoxIcon.Error,
        Question = System.Windows.Forms.MessageBoxIcon.Question
    }

    public static class MessageBox
    {
        public static System.Windows.Forms.DialogResult Show(string messageBoxText, string caption,
            MessageBoxButton button, MessageBoxImage icon)
        {
            return System.Windows.Forms.MessageBox.Show(messageBoxText, caption,
                (System.Windows.Forms.MessageBoxButtons)button, (System.Windows.Forms.MessageBoxIcon)icon);
        }
    }

    /// <summary>
    /// The program's strings, from its string table (Strings.resx).
    /// </summary>
    public static class ResLoader
    {
        /// <summary>
        /// Strings are looked up in the current UI culture, and a key missing from the table gives
        /// null.
        /// </summary>
        private static readonly ResourceManager s_Strings =
            new ResourceManager("FENVOZO.BurnMedia.Strings", typeof(ResLoader).Assembly);

        public static string LoadString(string key)
        {
            return s_Strings.GetString(key);
        }
    }
}
