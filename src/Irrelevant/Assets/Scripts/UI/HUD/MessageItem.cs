/*
 * One message row in a list, cloned from a template that Init loads and that must exist before the
 * constructor runs. The constructor activates the clone, fills the name and icon, tints the
 * background with the category colour, and routes clicks and double clicks on the background to
 * the message. Items are not pooled: Release destroys the object.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// One row in the player's message list: the message's icon, category colour and name. A
    /// click and a double click on the row are the message's own (OnClick, OnDoubleClick).
    /// </summary>
    internal class MessageItem : ListItem
    {
        private static GameObject template;

        public readonly EventMessage Message;

        public static void Init()
        {
            var panel = CreateHUD.LoadTemplatePanel("UI/Panels/UI_ListPanelTemplate/Panel_ListViewTemplateMessages");
            // Must run before any MessageItem is constructed, since the constructor clones this
            // template.
            template = ObjectHelper.GetChildByName(panel, "Dummy_ListViewTemplateMessages");
        }

        public MessageItem(GameObject parent, EventMessage mes)
        {
            Message = mes;
            // Each row is its own clone, made active at once.
            gameObject = NGUITools.AddChild(parent, template);
            NGUITools.SetActive(gameObject, true);
            BackgroundSprite = ObjectHelper.GetComponentInChild<UISprite>(gameObject, "ButtonBG");
            selectedSprite = ObjectHelper.GetComponentInChild<UISprite>(gameObject, "ButtonSelected");
            icon = ObjectHelper.GetComponentInChild<UISprite>(gameObject, "Sprite (EventType)");
            ObjectHelper.GetComponentInChild<UILabel>(gameObject, "Label (Message Name)").text = mes.Name;
            icon.SetSpritePerfectly(mes.IconName);
            // The background takes the message's category colour.
            BackgroundSprite.color = mes.CategoryColor;
            // Both listeners sit on the background sprite's object, so only clicks there reach the
            // message.
            EventListenerEx.Get(BackgroundSprite.gameObject).onClick += go => Message.OnClick();
            EventListenerEx.Get(BackgroundSprite.gameObject).onDoubleClick += go => Message.OnDoubleClick();
        }

        public override void Release()
        {
            Object.Destroy(gameObject);
        }
    }
}
