/*
 * Shows a consent dialog for targeted ads and turns the pressed button into a consent status. It
 * passes that status to the GDPR manager of the environment registered under this instance's
 * namespace, then returns it. ShowConsentDialog goes through the ContentDialog path, which builds
 * its body from CreateContentGrid and shows the dialog again until a button is pressed.
 * ShowWin81ConsentDialog does the same job with a MessageDialog whose command ids 1 and 2 map to
 * accepted and denied. The title, button and body texts are settable properties that are read when
 * a dialog is built, so any change must come before it is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using DraleRel.shared.Models;
using DraleRel.shared.Models.Compliance;
using DraleRel.utils;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Views.Compliance
{
    /// <summary>
    /// SDK-side dialog implementation
    /// </summary>
    internal class GdprView : LoggableBase<GdprView>
    {
        /// <summary>
        /// Optional; when set, its current ActualWidth caps the Windows 10 dialog width.
        /// </summary>
        private FrameworkElement m_parent;

        public String Title { get; set; } = "Targeted Ads";
        public String PrimaryButtonText { get; set; } = "I Consent";
        public String SecondaryButtonText { get; set; } = "I Do Not Consent";
        public String DescriptiveText { get; set; } = "To receive more relevant ad content based on your interactions with our ads, " +
                                                      "click \"I Consent\" below.  Either way, you will see the same amount of ads.";

        public GdprView(string nameSpace, FrameworkElement parent) : base(nameSpace)
        {
            
            m_parent = parent;
        }

        internal async Task<ZentezaConsentStatusInternal> ShowConsentDialog()
        {

			return await ShowWin10ConsentDialog();

        }

        internal async Task<ZentezaConsentStatusInternal> ShowWin81ConsentDialog()
        {
            //Message dialog 
            MessageDialog message = new MessageDialog(this.DescriptiveText, Title);
            System.Collections.Generic.IList<IUICommand> commands = message.Commands;
			UICommand primaryCommand = new UICommand(PrimaryButtonText);
			// Ids 1 and 2 are the values ConvertWin81ResultToGdprResult switches on, so they must
			// stay in step with its cases.
			primaryCommand.Id = 1;
			commands.Add(primaryCommand);
            System.Collections.Generic.IList<IUICommand> moreCommands = message.Commands;
			UICommand secondaryCommand = new UICommand(SecondaryButtonText);
			secondaryCommand.Id = 2;
			moreCommands.Add(secondaryCommand);
			// Enter picks the consent command at index 0.
			message.DefaultCommandIndex = 0;
            message.CancelCommandIndex = uint.MaxValue;
            var result = await message.ShowAsync();
            var gdprResult = ConvertWin81ResultToGdprResult(result);
            InstanceManager.Environemnt[m_nameSpace].GDPRManager.UpdateConsentStatusByModalDialog(gdprResult);
            return gdprResult;
        }

        // On windows 8.1, respond to user input.
        private ZentezaConsentStatusInternal ConvertWin81ResultToGdprResult(IUICommand result)
        {
            // A null command counts as an abnormal exit and yields the unknown status instead of
            // failing in the cast below.
            if (result == null)
            {
                SafelyLogWarning("User exited Consent dialog abnormally.");
                return ZentezaConsentStatusInternal.ZentezaConsentUnknown;
            }

            switch ((int)result.Id)
            {
                case 1:
                    return ZentezaConsentStatusInternal.ZentezaConsentAccepted;
                case 2:
                    return ZentezaConsentStatusInternal.ZentezaConsentDenied;
                default:
                    SafelyLogWarning("User exited Consent dialog without choosing.");
                    return ZentezaConsentStatusInternal.ZentezaConsentUnknown;
            }            
        }

        internal async Task<ZentezaConsentStatusInternal> ShowWin10ConsentDialog()
        {
            // Stays unknown unless the dialog lambda records a button choice before the UI-thread
            // call finishes.
            ZentezaConsentStatusInternal gdprResult = ZentezaConsentStatusInternal.ZentezaConsentUnknown;
			await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
			 {
				 m_log.Info("Creating GDPR Dialog");
				 ContentDialog dialog = new ContentDialog();
				 dialog.Title = Title;
				 dialog.PrimaryButtonText = PrimaryButtonText;
				 dialog.SecondaryButtonText = SecondaryButtonText;
				 dialog.Background = new SolidColorBrush(Windows.UI.Colors.White);
				 // The width cap is 400 or the parent's width, whichever is larger: a 320-wide
				 // parent gives 400 and a 1024-wide parent gives 1024, while no parent leaves the
				 // width unbounded.
				 dialog.MaxWidth = Math.Max(400, m_parent != null ? m_parent.ActualWidth : Double.PositiveInfinity);

				 m_log.Info("Creating GDPR Grid");
				 var content = CreateContentGrid();
				 dialog.Content = content;
				 // Closing the dialog without a button returns None, so the dialog is shown again;
				 // only a primary or secondary choice ends the loop and gets recorded.
				 while (true)
				 {
					 m_log.Info("Showing GDPR Dialog");
					 var result = await dialog.ShowAsync();

					 if (result != ContentDialogResult.None)
					 {
						 m_log.Info("Converting GDPR Result");
						 gdprResult = ConvertWin10ResultToGdprResult(result);
						 InstanceManager.Environemnt[m_nameSpace].GDPRManager.UpdateConsentStatusByModalDialog(gdprResult);
						 break;
					 }
				 }
			 }, m_log);
			return gdprResult;
		}

		// On windows 10, respond to user input.
		private ZentezaConsentStatusInternal ConvertWin10ResultToGdprResult(ContentDialogResult result)
        {
            switch(result)
            {
                case ContentDialogResult.Primary:
                    return ZentezaConsentStatusInternal.ZentezaConsentAccepted;                                    
                case ContentDialogResult.Secondary:
                    return ZentezaConsentStatusInternal.ZentezaConsentDenied;
                default:
                    // Reached only for None, which the caller's loop filters out before
                    // converting.
                    SafelyLogWarning("Win10 Consent didn't get value");
                    return ZentezaConsentStatusInternal.ZentezaConsentUnknown;
            }            
        }

        private Grid CreateContentGrid()
        {
            Grid root = new Grid();

            RowDefinition row0 = new RowDefinition();
            RowDefinition row1 = new RowDefinition();

            // Auto rows size to their content, so the logo sits above the wrapped text without
            // fixed heights.
            row0.Height = new GridLength(0, GridUnitType.Auto);
            row1.Height = new GridLength(0, GridUnitType.Auto);

            root.RowDefinitions.Add(row0);
            root.RowDefinitions.Add(row1);

            Image logo = new Image();
            logo.Source = MiscUtils.LoadImageFromBase64(Resources.vg_gdprlogo);
            // Stretch.None draws the logo at its natural pixel size.
            logo.Stretch = Stretch.None;

            root.Children.Add(logo);
            Grid.SetRow(logo, 0);

            TextBlock descriptiveText = new TextBlock();
            descriptiveText.TextWrapping = TextWrapping.WrapWholeWords;
            descriptiveText.Text = this.DescriptiveText;

            root.Children.Add(descriptiveText);
            Grid.SetRow(descriptiveText, 1);

            return root;
        }      
    }
}
