using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System;
using System.ComponentModel.Composition;

namespace IxreLix
{
    /// <summary>
    /// Establishes an <see cref="IAdornmentLayer"/> to place the adornment on and exports the <see cref="IWpfTextViewCreationListener"/>
    /// that instantiates the adornment on the event of a <see cref="IWpfTextView"/>'s creation
    /// </summary>
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    public sealed class AdornmentTextViewCreationListener : IWpfTextViewCreationListener
    {
        /// <summary>
        /// Defines the adornment layer for the adornment. This layer is ordered 
        /// after the caret layer in the Z-order
        /// </summary>
        [Export(typeof(AdornmentLayerDefinition))]
        [Name("IxreLixAdornmentLayer")]
        [Order(After = PredefinedAdornmentLayers.Caret)]
        AdornmentLayerDefinition editorAdornmentLayer;

        /// <summary>
        /// Instantiates a new instance of <see cref="InlineWatchAdornment"/> when a new text view is created.
        /// </summary>
        /// <param name="textView">The <see cref="IWpfTextView"/> upon which the adornment should be placed.</param>
        public void TextViewCreated(IWpfTextView textView)
        {
            // Once an emergency stop is set, new views get no bubbles and no package init.
            if (CrashDialog.emergencyStop)
                return;
            try
            {
                Logger.Log("TextViewCreated...");
                // Both run on every view creation and before the adornment, whose constructor
                // relies on PackageImpl.Instance and the DTE.
                PackageImpl.Instance.EarlyInit();
                PackageImpl.Instance.LateInit();
                // The instance is not stored. The view's LayoutChanged subscription keeps it
                // alive.
                new InlineWatchAdornment(textView); // This actually hooks up all the event handling that's needed.
                Logger.Log("TextViewCreated finished.");
            }
            catch (Exception x)
            {
                // A failure here shows a dialog but lets the view open without bubbles.
                CrashDialog.ShowCrashDialog_NonFatal(x);
            }
        }
    }
}
