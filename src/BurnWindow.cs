/*
 * Builds a single-column form that mirrors a BurnViewModel: one button per view-model command,
 * plus a recorder list, a media list, label and verification settings, option check boxes, status
 * labels and two progress bars. Control events write the user's choices straight into view-model
 * properties. Any PropertyChanged or MediaItems change calls ShowState, which reads the whole view
 * model back into the controls. Starting values are copied in before their change handlers are
 * attached, so building the window sends nothing back. The view model is disposed when the form
 * closes.
 */
using System;
using System.Linq;
using System.Windows.Forms;

using BasicControlLib;
using IMAPI2.Interop;
using IMAPI2.MediaItem;

namespace FENVOZO.BurnMedia
{
    /// <summary>
    /// The burning window: shows the BurnViewModel and hands the user's input to it.
    /// </summary>
    public class BurnWindow : Form
    {
        private readonly ComboBox m_Devices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        private readonly ListBox m_Items = new ListBox { Width = 560, Height = 160 };
        private readonly FlowLayoutPanel m_Buttons = new FlowLayoutPanel { AutoSize = true };
        private readonly TextBox m_VolumnLabel = new TextBox { Width = 200 };
        private readonly ComboBox m_VerificationLevels = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// The static CheckBox helper below builds these in field initializers, where instance
        /// methods can't be called; its argument is a resource key that ResLoader turns into the
        /// caption.
        /// </summary>
        private readonly CheckBox m_CloseMedia = CheckBox("ID_关闭光盘");
        private readonly CheckBox m_EjectWhenBurnFinished = CheckBox("ID_刻录后弹出");
        private readonly CheckBox m_QuickFormat = CheckBox("ID_快速格式化");
        private readonly CheckBox m_EjectWhenFormatFinished = CheckBox("ID_格式化后弹出");
        private readonly Label m_MediaType = new Label { AutoSize = true };
        private readonly Label m_Size = new Label { AutoSize = true };
        private readonly Label m_BurnStatus = new Label { AutoSize = true };
        private readonly ProgressBar m_BurnPercent = new ProgressBar { Width = 560 };
        private readonly ProgressBar m_FormatPercent = new ProgressBar { Width = 560 };

        public readonly BurnViewModel ViewModel;

        public BurnWindow()
        {
            Text = ResLoader.LoadString("ID_刻录光盘");
            AutoSize = true;
            // Top-down with WrapContents off keeps every row in one column, and AutoSize on both
            // the panel and the form lets the window grow to fit it.
            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                Padding = new Padding(0, 0, 0, 12) };
            layout.Controls.AddRange(new Control[]
            {
                Row(new Label { Text = ResLoader.LoadString("ID_刻录机"), AutoSize = true }, m_Devices),
                m_Items, m_Buttons, m_Size, m_MediaType,
                Row(new Label { Text = ResLoader.LoadString("ID_卷标"), AutoSize = true }, m_VolumnLabel,
                    new Label { Text = ResLoader.LoadString("ID_校验"), AutoSize = true }, m_VerificationLevels),
                Row(m_CloseMedia, m_EjectWhenBurnFinished), m_BurnStatus, m_BurnPercent,
                Row(m_QuickFormat, m_EjectWhenFormatFinished), m_FormatPercent
            });
            Controls.Add(layout);

            // Created now that the controls exist, so that it takes this window's synchronization context.
            ViewModel = new BurnViewModel();
            // The array order is the button order. Each button keeps its command in Tag so that
            // ShowState can later ask that command whether it may run.
            foreach (IUICommand command in new[]
                {
                    ViewModel.AddFileCommand, ViewModel.AddFolderCommand, ViewModel.RemoveCommand,
                    ViewModel.DetectMediaTypeCommand, ViewModel.BurnCommand, ViewModel.CancelCommand,
                    ViewModel.FormatCommand
                })
            {
                var button = new Button { Text = command.DisplayText, Tag = command, AutoSize = true };
                // The commands always get null as their parameter, here and in CanExecute.
                button.Click += (s, e) => command.Execute(null);
                m_Buttons.Controls.Add(button);
            }

            // The recorder list is filled once; DisplayMember makes each entry show its
            // ActiveDiscRecorder id instead of the object's ToString.
            m_Devices.DisplayMember = "ActiveDiscRecorder";
            m_Devices.Items.AddRange(ViewModel.Devices.ToArray());
            m_Devices.SelectedItem = ViewModel.SelectedDevice;
            // Attached only after the first selection is set, so that showing the view model's own
            // device doesn't write it back; an empty selection sends null.
            m_Devices.SelectedIndexChanged += (s, e) => ViewModel.SelectedDevice = (IDiscRecorder2)m_Devices.SelectedItem;
            m_Items.SelectedIndexChanged += (s, e) => ViewModel.SelectedMedia = (IMediaItem)m_Items.SelectedItem;
            m_VolumnLabel.Text = ViewModel.VolumnLabel;
            m_VolumnLabel.TextChanged += (s, e) => ViewModel.VolumnLabel = m_VolumnLabel.Text;
            m_VerificationLevels.Items.AddRange(ViewModel.AvailableVerificationLevels.ToArray());
            // Relies on the level at index i having the enum value i, for example FULL, value 2,
            // at index 2; the handler below maps the index back the same way.
            m_VerificationLevels.SelectedIndex = (int)ViewModel.VerificationLevel;
            m_VerificationLevels.SelectedIndexChanged += (s, e) =>
                ViewModel.VerificationLevel = (IMAPI_BURN_VERIFICATION_LEVEL)m_VerificationLevels.SelectedIndex;
            // These four settings travel one way, from the check box to the view model, each time
            // a box is ticked or cleared.
            m_CloseMedia.CheckedChanged += (s, e) => ViewModel.CloseMedia = m_CloseMedia.Checked;
            m_EjectWhenBurnFinished.CheckedChanged += (s, e) => ViewModel.EjectWhenBurnFinished = m_EjectWhenBurnFinished.Checked;
            m_QuickFormat.CheckedChanged += (s, e) => ViewModel.QuickFormat = m_QuickFormat.Checked;
            m_EjectWhenFormatFinished.CheckedChanged += (s, e) => ViewModel.EjectWhenFormatFinished = m_EjectWhenFormatFinished.Checked;

            // Whichever property changed, the whole window is refreshed.
            ViewModel.PropertyChanged += (s, e) => ShowState();
            ViewModel.MediaItems.CollectionChanged += (s, e) =>
            {
                // The list is rebuilt from scratch on any change to MediaItems, which also drops
                // the selection; ShowState then updates the sizes and which buttons are enabled.
                m_Items.Items.Clear();
                m_Items.Items.AddRange(ViewModel.MediaItems.ToArray());
                ShowState();
            };
            // The form owns the view model: closing the form disposes it.
            FormClosed += (s, e) => ViewModel.Dispose();
            // Fills the labels and button states once, before any view-model event has fired.
            ShowState();
        }

        /// <summary>
        /// Reads every shown value from the view model again, not just the one that changed, so any
        /// event can simply call it.
        /// </summary>
        private void ShowState()
        {
            foreach (Button button in m_Buttons.Controls)
            {
                button.Enabled = ((IUICommand)button.Tag).CanExecute(null);
            }
            // The loaded strings serve as format strings: the media type is argument 0 here, and
            // on the next line the current and maximum sizes are arguments 0 and 1.
            m_MediaType.Text = string.Format(ResLoader.LoadString("ID_介质类型"), ViewModel.MediaType);
            m_Size.Text = string.Format(ResLoader.LoadString("ID_容量"), ViewModel.CurrentMediaSize, ViewModel.MaxMediaSize);
            m_BurnStatus.Text = ViewModel.BurnStatusText;
            // The casts drop any fractional part, so 99.7 shows as 99; with the bars' default
            // range ProgressBar.Value takes only 0 to 100 and throws ArgumentOutOfRangeException
            // otherwise.
            m_BurnPercent.Value = (int)ViewModel.BurnPercent;
            m_FormatPercent.Value = (int)ViewModel.FormatPercent;
        }

        private static CheckBox CheckBox(string key)
        {
            return new CheckBox { Text = ResLoader.LoadString(key), AutoSize = true };
        }

        /// <summary>
        /// Groups the given controls into one auto-sized, left-to-right row of the top-down layout.
        /// </summary>
        private static FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { AutoSize = true };
            row.Controls.AddRange(controls);
            return row;
        }
    }
}
