using System;

namespace Gardetix.TeldaLor.Pcsw.Card
{
    /// <summary>
    /// Base of every data object the systems publish: a validity flag and two lists of listeners,
    /// the core's own (told first) and the caller's.
    /// </summary>
    public abstract class DataAbstractBase
    {
        private bool myIsValid;
        private event EventHandler myInternalListeners;
        private event EventHandler myListeners;

        public bool IsValid
        {
            get { return myIsValid; }
            internal set { myIsValid = value; }
        }

        public void Subscribe(EventHandler handler)
        {
            myListeners += handler;
        }

        internal void SubscribeInternal(EventHandler handler)
        {
            myInternalListeners += handler;
        }

        /// <summary>
        /// Sets the validity and tells every listener.
        /// </summary>
        internal void Notify(bool valid)
        {
            myIsValid = valid;
            Log.Card(InfoString() + " Notify " + valid);
            EventHandler handler = myInternalListeners;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            handler = myListeners;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        internal abstract void Erase();

        internal abstract string InfoString();
    }

    /// <summary>
    /// Carries one text to a DataText listener.
    /// </summary>
    public class CardTextEventArgs : EventArgs
    {
        private string myText;

        public CardTextEventArgs(string text)
        {
            myText = text;
        }

        public string Text
        {
            get { return myText; }
        }
    }

    /// <summary>
    /// A stream of texts (log lines, command traffic, a command's reply) handed to its listeners.
    /// </summary>
    public sealed class DataText : DataAbstractBase
    {
        private string myText = string.Empty;
        private event EventHandler<CardTextEventArgs> myTextListeners;

        public string Text
        {
            get { return myText; }
        }

        public void Subscribe(EventHandler<CardTextEventArgs> handler)
        {
            myTextListeners += handler;
        }

        internal void Notify(string text)
        {
            myText = text;
            IsValid = true;
            EventHandler<CardTextEventArgs> handler = myTextListeners;
            if (handler != null)
            {
                handler(this, new CardTextEventArgs(text));
            }
        }

        internal override void Erase()
        {
            IsValid = false;
            myText = string.Empty;
        }

        internal override string InfoString()
        {
            return "DataText";
        }
    }
}
