/*
 * Defines an exception for failed validation of UI controls that can also carry the Windows Forms
 * control involved, alongside the usual message and inner-exception constructors and a protected
 * serialization constructor.
 */
using System;

namespace ClarityTaskService
{
    /// <summary>
    /// Reprezintă o excepție aruncată atunci când o validare a controalelor UI eșuează.
    /// </summary>
    [Serializable]
    public class UIValidationException : Exception
    {
        public UIValidationException()
        {
        }

        public UIValidationException(string message) : base(message)
        {
        }

        public UIValidationException(string message, Exception inner) : base(message, inner)
        {
        }
        
        public UIValidationException(string message, System.Windows.Forms.Control relatedControl) : base(message)
        {
            this.RelatedControl = relatedControl;
        }

        /// <summary>
        /// Only the constructor that takes a control assigns this, so it stays null unless that
        /// overload or the public setter is used.
        /// </summary>
        public System.Windows.Forms.Control RelatedControl { get; set; }

        /// <summary>
        /// Passes the serialized state to the base Exception so the runtime can rebuild the
        /// exception.
        /// </summary>
        protected UIValidationException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
