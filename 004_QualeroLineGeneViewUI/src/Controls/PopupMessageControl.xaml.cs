/*
 * Builds a popup message's buttons at run time into spButtons. Every button click first goes
 * through Close, which raises OnClose with the button, and only then runs an action: the caller's
 * own action for a custom button, or ButtonClickAction with the preset button. The close button
 * raises OnClose with PopupButtons.Close and runs no action.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// A message that pops up in a corner of the main window, with its buttons. Any button or the
    /// close button closes it (OnClose) before the button's action runs.
    /// </summary>
    public partial class PopupMessageControl : UserControl
    {
        public PopupMessageControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Close only raises this event; the control changes nothing of its own view when a button
        /// is clicked.
        /// </summary>
        public event PopupMessageCloseEventHandler OnClose;

        public string MessageString
        {
            get { return this.txtMessage.Text; }
            set { this.txtMessage.Text = value; }
        }

        /// <summary>
        /// False hides the close button.
        /// </summary>
        public bool CloseAble
        {
            get { return this.btnClose.Visibility == Visibility.Visible; }
            set { this.btnClose.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Runs with the preset button that was clicked.
        /// </summary>
        public Action<PopupButtons> ButtonClickAction { get; set; }

        /// <summary>
        /// A button of the caller's own.
        /// </summary>
        public void AddButton(string content, Action clickAction)
        {
            // Every custom button reports PopupButtons.Custom to OnClose, so a handler cannot tell
            // two custom buttons apart by it; a null clickAction still closes.
            this.CreateButton(content, () =>
            {
                this.Close(PopupButtons.Custom);
                if (clickAction != null)
                    clickAction();
            });
        }

        /// <summary>
        /// The buttons of a preset set.
        /// </summary>
        public void AddButton(DefaultPopupButtonType buttonType)
        {
            // Each set adds its buttons left to right in the order listed, and a value not named
            // here adds none. Buttons add up: calling this twice adds the set twice.
            switch (buttonType)
            {
                case DefaultPopupButtonType.OK:
                    this.AddPresetButton(PopupButtons.OK);
                    break;
                case DefaultPopupButtonType.OKCancel:
                    this.AddPresetButton(PopupButtons.OK);
                    this.AddPresetButton(PopupButtons.Cancel);
                    break;
                case DefaultPopupButtonType.Yes:
                    this.AddPresetButton(PopupButtons.Yes);
                    break;
                case DefaultPopupButtonType.YesNo:
                    this.AddPresetButton(PopupButtons.Yes);
                    this.AddPresetButton(PopupButtons.No);
                    break;
                case DefaultPopupButtonType.YesNoCanel:
                    this.AddPresetButton(PopupButtons.Yes);
                    this.AddPresetButton(PopupButtons.No);
                    this.AddPresetButton(PopupButtons.Cancel);
                    break;
                case DefaultPopupButtonType.Close:
                    this.AddPresetButton(PopupButtons.Close);
                    break;
            }
        }

        private void AddPresetButton(PopupButtons button)
        {
            // The caption is the button's enum text. ButtonClickAction is read when the button is
            // clicked, not when it is added, so it can be set after AddButton.
            this.CreateButton(button.GetEnumText(), () =>
            {
                this.Close(button);
                if (this.ButtonClickAction != null)
                    this.ButtonClickAction(button);
            });
        }

        private void CreateButton(string content, Action click)
        {
            Button button = new Button();
            button.Content = content;
            // The minimum width keeps short captions from making narrow buttons, and the left
            // margin of 4 spaces the buttons apart as they are appended.
            button.MinWidth = 60;
            button.Margin = new Thickness(4, 0, 0, 0);
            button.Click += (s, e) => click();
            this.spButtons.Children.Add(button);
        }

        private void Close(PopupButtons button)
        {
            if (this.OnClose != null)
                this.OnClose(new PopupMessageCloseEventArgs(button));
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Unlike a preset Close button, which raises OnClose and then ButtonClickAction, the
            // close button raises only OnClose.
            this.Close(PopupButtons.Close);
        }
    }
}
