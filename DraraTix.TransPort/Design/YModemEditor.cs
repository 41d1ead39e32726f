/*
 * Lets the property grid edit a YModemOptions value in a modal YModemDesigner dialog, returning
 * the dialog's new options on OK and the original value otherwise.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace DraraTix.TransPort.Design
{
    #region YModemEditor
    public class YModemEditor : UITypeEditor
    {
        #region GetEditStyle
        /// <summary>
        /// Asks for the modal style, and so the ellipsis button, only when a context with an
        /// instance exists; otherwise the base style applies.
        /// </summary>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            if ((null != context) && (null != context.Instance))
            {
                return UITypeEditorEditStyle.Modal;
            }
            return base.GetEditStyle (context);
        }
        #endregion
        #region Edit
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // The cast expects a YModemOptions; that value seeds the dialog and is returned
            // unchanged on Cancel or when the context, provider or editor service is missing.
            YModemOptions options = (YModemOptions)value;
            if ((null != context) && (null != context.Instance) && (null != provider))
            {
                // Get the Windows Forms editor service
                IWindowsFormsEditorService service = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
                if (service != null)
                {
                    YModemDesigner designer = new YModemDesigner();
                    designer.Options = options;
                    if (DialogResult.OK == designer.ShowDialog())
                    {
                        return designer.Options;
                    }
               }
            }
            return value;
        }
        #endregion
    }
    #endregion
}
