using System;
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.UI.NGUI;

#pragma warning disable 0649        // Disable warnings about never assigned variables
#pragma warning disable 0414        // Disable warnings about never used variables

namespace Irrelevant.Assets.Scripts.UI.HUD
{

    // Used to create a modal window.  All components using this should use Dim() at some point to activate the Dimmer.  Use UnDim to place it to inactive.

    // forceCloseWindow is the action delegate called when DimmerForceClose is used. This way, each object using Dim() can specify how the modal window should be forced closed
    public class ModalDimmer : MonoBehaviour
    {
        /// <summary>
        /// One close action per Dim call, newest last; UnDim pops the newest, and the screen stays
        /// dimmed until the list is empty.
        /// </summary>
        private static List<Action> modalWindowStack = new List<Action>();
        
        public const int ModalPanelDepth = 180;

        private static UISprite dimmer;
        private static bool initialized = false;

        private static bool FadeActive = false;         // true while this is fading (making visible or invisible)
        private static float fadeDeltaTime = 0f;        // total elapsed time since the fade started
        private static float fadeTime = 0.25f;          // time that this will take to fade
        private static bool fadeOut;                    // whether this is currently fading out (or in)

        static BoxCollider dimCollider;

        public static bool Dimmed { get; private set; }

        public static void Dim(Action forceCloseWindow)
        {
            if (!initialized)
            {
                Initialize();
            }

            // Each Dim restarts the fade from transparent, even when a fade is already running or
            // the screen is already dimmed.
            FadeActive = true;
            fadeDeltaTime = 0f;
            fadeOut = true;

            if (fadeOut)
            {
                dimmer.alpha = 0;
            }
            else
            {
                dimmer.alpha = 1;
            }
            
            // The collider is sized to the full screen and blocks clicks to everything under the
            // modal panel depth.
            dimCollider.enabled = true;
            int w = Screen.width;
            int h = Screen.height;
            dimmer.width = w;
            dimmer.height = h;
            dimmer.enabled = true;
            dimmer.ResizeCollider();
            
            modalWindowStack.Add(forceCloseWindow);

            Dimmed = true;
        }

        public static void UnDim()
        {
            if (!initialized)
            {
                Initialize();
            }

            // While other windows remain on the stack only the newest entry is removed; the fade
            // back to transparent starts when the last one closes.
            if (modalWindowStack.Count > 1)
            {
                modalWindowStack.RemoveAt(modalWindowStack.Count - 1);
                return;
            }

            FadeActive = true;
            fadeDeltaTime = 0f;
            fadeOut = false;
           
            if (fadeOut)
            {
                dimmer.alpha = 0;
            }
            else
            {
                dimmer.alpha = 1;
            }

            // Calling UnDim with an empty stack is tolerated and still clears Dimmed and notifies
            // the advisor.
            if (modalWindowStack.Count > 0)
            {
                modalWindowStack.RemoveAt(modalWindowStack.Count - 1);
            }

            if (modalWindowStack.Count == 0)
            {
                Dimmed = false;
                AdvisorControl.ModalFinished();
            }
        }

        /// <summary>
        /// Runs each stored close action, oldest first; null actions are skipped.
        /// </summary>
        public static void ForceCloseAllModalWindows()
        {
            // Closing a window may modify the list, so work on a copy of it instead.
            List<Action> actions = new List<Action>(modalWindowStack);

            foreach (Action act in actions)
            {
                act?.Invoke();
            }

            modalWindowStack.Clear();
            // UnDim runs whenever the screen is still dimmed; once the stack is cleared it resets
            // Dimmed and notifies the advisor.
            if(Dimmed)
            {
                UnDim();
            }
        }

        /// <summary>
        /// A click on the dimmer force-closes the modal windows through their close actions; while
        /// it fades out after the last one closed, the stack is empty and nothing happens.
        /// </summary>
        static void DimmerForceClose(GameObject go)
        {
            ForceCloseAllModalWindows();
        }

        private void Start()
        {
        }

        /// <summary>
        /// Built once, on first Dim or UnDim, under the centre anchor; the ModalDimmer component
        /// added here drives the fade in Update.
        /// </summary>
        private static void Initialize()
        {
            // Create a new UIPanel and make the modal game object a child of it
            GameObject go = NGUITools.AddChild(CreateHUD.anchor_CC);
            go.name = "Dimmer";
            UIPanel panel = go.AddComponent<UIPanel>();
            panel.depth = ModalPanelDepth;
            
            // Now add a UISprite to the game object and these will be added as children of the panel
            dimmer = NGUITools.AddWidget<UISprite>(go);
            dimmer.atlas = AtlasAndFontHelper.GetAtlas("Atlas01_Ref");
            dimmer.spriteName = "G_FullScreenTint_01";
            dimmer.color = Color.white;
            dimmer.alpha = 0f;
            dimmer.autoResizeBoxCollider = true;
            dimmer.enabled = false;
            panel.AddWidget(dimmer);

            dimmer.transform.localScale = new Vector3(1f, 1f, 1f);
            dimmer.transform.localPosition = new Vector3(0, 0, 0);
            
            go.AddComponent<ModalDimmer>();

            dimCollider = dimmer.gameObject.AddComponent<BoxCollider>();
            UIEventListener.Get(dimmer.gameObject).onClick += DimmerForceClose;

            initialized = true;
        }

        void Update()
        {
            if (FadeActive)
            {
                fadeDeltaTime += Time.deltaTime;
                // Progress from 0 to 1 over fadeTime; for example, 0.1 s into a 0.25 s fade gives
                // 0.4, so alpha is 0.4 when fading in and 0.6 when fading out.
                float a = fadeDeltaTime / fadeTime;
                if (a > 1f)
                {
                    a = 1f;
                }

                if (a == 1f)
                {
                    FadeActive = false;

                    // At the end of an undim the sprite and collider are turned off so input
                    // reaches the screen again.
                    if (!fadeOut)
                    {
                        dimmer.enabled = false;
                        dimCollider.enabled = false;
                    }
                }
                if (!fadeOut)
                {
                    a =  1f - a;
                }
                dimmer.alpha = a;
            }
        }
    }
}
