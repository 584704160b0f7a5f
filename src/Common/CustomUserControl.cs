using System;
using System.IO;
using System.Web.UI;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// This is an abstract base class for all custom controls to inherit from.
    /// </summary>
	public abstract class CustomUserControl : UserControl
	{
        /// <summary>
        /// Renders the control with it's child controls.
        /// </summary>
        /// <param name="renderChildren">True if the child controls are to be rendered as well.</param>
        protected abstract void RenderControl(bool renderChildren);

        /// <summary>
        /// text/value contents of the control
        /// </summary>
        public virtual string Value
        { 
            // Derived controls override these members; the base getters throw and the base setters
            // ignore the value.
            get { throw new NotSupportedException();}
            set { }
        }

        /// <summary>
        /// object value of the control (has its own type)
        /// </summary>
		public virtual Object ObjectValue
        {
            get { throw new NotSupportedException();}
            set { }
        }

        /// <summary>
        /// Return the rendered control.
        /// </summary>
        /// <returns>The html representation of the control.</returns>
        public String Render()
        {
            // Derived controls build their output first; the base Render then writes the control
            // and its children into a string.
            RenderControl(true);
            HtmlTextWriter textWriter = new HtmlTextWriter(new StringWriter ());
            base.Render(textWriter);
            return textWriter.InnerWriter.ToString();
        }
	}
}
