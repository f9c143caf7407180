using Irrelevant.Assets.Scripts.UnityUtils;
using System;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;

using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.CoreTypes;
using System.IO;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.Settings;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.UI.NGUI;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// Base class for displaying messages to the player.
    /// </summary>
    internal abstract class EventMessageBase : InputManager.IHotKeyConsumer
    {
        protected UnityEngine.GameObject eventPanel;
        protected UILabel titleLabel;

        protected UIButton closeButton;
        protected UIButton nextMessageButton;
        protected UIButton previousMessageButton;

        protected UITexture imageTexture;

        protected string folderPath;
        protected string lastPicName;

        protected bool isOpen;
       
        protected EventMessageBase()
        {
        }

        /// <summary>
        /// Must run after eventPanel is assigned. The child names must match the prefab, or these
        /// lookups fail.
        /// </summary>
        protected void InitCommonItems()
        {
            titleLabel = eventPanel.GetComponentInChild<UILabel>("Label NotificationHeader");
            closeButton = eventPanel.GetComponentInChild<UIButton>("Image Button PaperTick");
            nextMessageButton = eventPanel.GetComponentInChild<UIButton>("Button Message Next");
            previousMessageButton = eventPanel.GetComponentInChild<UIButton>("Button Message Previous");
            imageTexture = eventPanel.GetComponentInChild<UITexture>("Texture_ImagePlaceholder");

            // Clears the placeholder so it does not show the prefab's image before the first
            // background load finishes.
            if (imageTexture != null)
            {
                imageTexture.mainTexture = null;
            }

            closeButton.gameObject.Get().onClick += CloseButtonHandler;
            closeButton.gameObject.AddSimpleToolTipToObject("TT CloseEvent");

            nextMessageButton.gameObject.Get().onClick += NextMessageButtonHandler;
            nextMessageButton.gameObject.AddSimpleToolTipToObjectWithHK("TT Next Message", "HPText Keyname Comma and Period");

            previousMessageButton.gameObject.Get().onClick += PreviousMessageButtonHandler;
            previousMessageButton.gameObject.AddSimpleToolTipToObjectWithHK("TT Previous Message", "HPText Keyname Comma and Period");

            // Each instance subscribes once and is never unsubscribed, so the panel is closed
            // whenever another screen opens.
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        protected void SetFolderPath()
        {
            string basePath = UnityEngine.Application.streamingAssetsPath;
            
            var folderPath = Path.Combine(basePath, "Events");

            if (QualityManager.Use_HD_UI)
            {
                folderPath = Path.Combine(folderPath, "High_Resolution");
            }
            else
            {
                folderPath = Path.Combine(folderPath, "Low_Resolution");
            }

            this.folderPath = folderPath;
        }

        /// <summary>
        /// Order matters. The key handler and dimmer are pushed before the panel shows, and
        /// InstanceClose pops them in reverse.
        /// </summary>
        protected void InstanceOpen(string picName, string title)
        {
            InputManager.AddModalKeyHandler(this);
            // Clicking the dimmer closes the window directly and bypasses CanClose.
            ModalDimmer.Dim(InstanceClose);

            // A null picture name keeps whatever picture was shown last.
            if (picName != null)
            {
                SetPicture(picName);
            }

            titleLabel.text = title;

            nextMessageButton.isEnabled = ListDisplay.IsNextMessageAvailable();
            previousMessageButton.isEnabled = ListDisplay.IsPreviousMessageAvailable();

            NGUITools.SetActive(eventPanel, true);
            isOpen = true;
        }

        /// <summary>
        /// isOpen is reset here, so IsOpen reports the panel as closed afterwards.
        /// </summary>
        protected virtual void InstanceClose()
        {
            NGUITools.SetActive(eventPanel, false);
            isOpen = false;
            ModalDimmer.UnDim();
            InputManager.PopModalKeyHandler();
        }

        /// <summary>
        /// Loads and displays an image for the event message. If it's already loaded, does nothing.
        /// </summary>
        /// <param name="picName"></param>
        protected void SetPicture(string picName)
        {
            if (lastPicName != picName)
            {
                string uri;

                // A name containing "/" is a path from the StreamingAssets root, not from this
                // panel's folder.
                if (picName.Contains("/"))
                {
                    uri = UIHelper.GetWWWFilePath(PathConfigManager.StreamingAssetsFolder, picName, "png");
                }
                else
                {
                    uri = UIHelper.GetWWWFilePath(folderPath, picName, "png");
                }
            
                UIHelper.LoadTextureInBackground(uri, imageTexture);
                // Remembering the name skips reloading when the same picture is shown again.
                lastPicName = picName;
            }
        }


        protected void DisablePreviousNextButtons()
        {
            nextMessageButton.isEnabled = false;
            previousMessageButton.isEnabled = false;
        }

        protected virtual bool CanClose()
        {
            return true;
        }

        protected void CloseButtonHandler(UnityEngine.GameObject go)
        {
            if(CanClose())
            {
                InstanceClose();
                Sound2D.PlayUI("DefaultClosePanel");
                TriggerHelper.MessageClosed();
                ListDisplay.ShowNextAutoShowMessage();
            }
        }

        void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (isOpen)
                InstanceClose();
            else
                NGUITools.SetActive(eventPanel, false);
        }

        private void NextMessageButtonHandler(UnityEngine.GameObject go)
        {
            ShowNextMessage();
        }

        private void PreviousMessageButtonHandler(UnityEngine.GameObject go)
        {
            ShowPreviousMessage();
        }

        /// <summary>
        /// Closes before asking ListDisplay for the next message, so the dimmer and key handler are
        /// popped before a new window pushes its own.
        /// </summary>
        private void ShowNextMessage()
        {
            InstanceClose();
            Sound2D.PlayUI("DefaultButton");
            ListDisplay.ShowNextMessage();
        }

        private void ShowPreviousMessage()
        {
            InstanceClose();
            Sound2D.PlayUI("DefaultButton");
            ListDisplay.ShowPreviousMessage();
        }

        /// <summary>
        /// Returns true only when the pause key closes the window. Paging keys still return false
        /// after acting.
        /// </summary>
        public virtual bool OnKey(HotKey.HotKeyCommand command, bool down)
        {
            if(command == HotKey.HotKeyCommand.PauseMenu)
            {
                if(CanClose())
                {
                    Sound2D.PlayUI("DefaultClosePanel");
                    InstanceClose();
                    TriggerHelper.MessageClosed();
                    ListDisplay.ShowNextAutoShowMessage();
                    return true;
                }
            }else if (command == HotKey.HotKeyCommand.NextItem)
            {
                // Follows the buttons' enabled state, so hotkeys respect
                // DisablePreviousNextButtons.
                if (nextMessageButton.isEnabled)
                    ShowNextMessage();
            }
            else if (command == HotKey.HotKeyCommand.PreviousItem)
            {
                if (previousMessageButton.isEnabled)
                    ShowPreviousMessage();
            }

            return false;
        }
    }
}
