#region Using Statements
using System;
using System.Collections;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Irrelevant.Assets.Scripts.Sound;
#endregion
namespace Irrelevant.Assets.Scripts.UI.FrontEnd 
{
    /// <summary>
    /// Loads and displays the publisher video screen
    /// </summary>
    public class PublisherVideoScreen
    {
        #region Statics

        // flag indicating whether or not the screen is initialized
        private static bool initialized = false;

        // flag indicating whether or not the screen is currently open
        private static bool open = false;

        // the parents of the center panel
        private static GameObject centerPanel;

        // the video player texture
        private static UITexture videoTexture;



        #endregion

        #region Construction/Opening/Init/Linking

        /// <summary>
        /// Constructor
        /// </summary>
        public PublisherVideoScreen()
        {
        }

        // opens the screen to control updating/showing
        public static void Open()
        {
            // init if not done
            if (!initialized)
                Init();

            // do nothing if alreadyopen
            if (open)
                return;

            // switch to self
            UIManager.ChangeScreen(UIManager.Screen.FE_PublisherVideo);
        }

        /// <summary>
        /// Init and populate members
        /// </summary>
        public static void Init()
        {
            // load members
            LoadPrefabs();

            // init components
            InitComponents();

            // Link to member events
            LinkToEvents();

            // set initialized flag
            initialized = true;
        }

        /// <summary>
        /// Links to UIManager and field events
        /// </summary>
        private static void LinkToEvents()
        {
            // hook to UIManager events
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }
        #endregion

        #region Loading/init

        /// <summary>
        /// Loads the prefabs
        /// </summary>
        private static void LoadPrefabs()
        {
			string panelName = "UI/Panels/UI_VideoPlayer/Panel_VideoPlayer";
			
			// select WeGame version ot the panel if WeGame is active
			if (AppController.Instance.UseWeGame)
			{
				panelName = "UI/Panels/UI_VideoPlayer/Panel_VideoPlayer_Chinese";
			}
			
            // instantiate and parent the canonical panel to the HUD CC anchor
            centerPanel = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_CC);
        }




        /// <summary>
        /// Init components of panels
        /// </summary>
        private static void InitComponents()
        {
            videoTexture = ObjectHelper.GetComponentInChild<UITexture>(centerPanel, true);
        }


        #endregion

        #region Event and Delegate Handlers

        /// <summary>
        /// Handles Ui manager screen opening
        /// </summary>
        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {            
            // Any other screen opening closes this one, which is how the switch to the main menu
            // tears down the video.
            if (next == UIManager.Screen.FE_PublisherVideo)
            {
                // Guards against running setup and starting a second coroutine if this screen is
                // requested while already open.
                if (open == false)
                {
					// enable panels
	                EnablePanels(true);

	                // disable map display
	                UIManager.MapDisplayEnabled = false;

	                // set flag
	                open = true;
					
					// Sized to the full screen in pixels each time the screen opens, so a
					// resolution change between openings is picked up.
					videoTexture.width = Screen.width;
					videoTexture.height = Screen.height;
					
		            // A key already held at this moment skips the video entirely and only the menu
		            // music and main menu follow.
		            if(!Input.anyKey)
						UIHelper.RunCoroutine(TestReturn());
					else
					UIHelper.RunCoroutine(StraightToMainMenu());
                }
            }
            else
            {
                // check for flag and disable panels
                if (open)
                {
                    // disable panels
                    EnablePanels(false);

                    // clean up video texture to fix memory bug
					UnityEngine.Object mtex = videoTexture.material.mainTexture;
					
					// The texture is detached before destruction so the material holds no
					// reference to a destroyed object.
					videoTexture.material.mainTexture = null;

					// Destroying the movie texture on close releases its memory; a later opening
					// relies on the panel supplying it again.
					UnityEngine.Object.Destroy(mtex);
					
                    // set flag
                    open = false;
                }
            }
        }
        
        #endregion

        #region UI Methods

        /// <summary>
        /// Helper to enable/disable the panels
        /// </summary>
        /// <param name="toggle">
        /// A <see cref="System.Boolean"/> Whether or not to enable the panel
        /// </param>
        private static void EnablePanels(bool toggle)
        {
            NGUITools.SetActive(centerPanel, toggle);
        }


        private static IEnumerator TestReturn()
		{
		    // wait for everything to instantiate, etc.
		    yield return new WaitForSeconds(.25f);
			
			// The cast yields null if the texture is not a MovieTexture, and the loop below reads
			// it unguarded.
			UnityEngine.MovieTexture movieTex = videoTexture.material.mainTexture as UnityEngine.MovieTexture;
			
			// Polled once per frame until the movie can start, so playback begins only after
			// loading completes.
			while(!movieTex.isReadyToPlay)
				yield return null;

			AudioSource audioSrc = videoTexture.GetComponent<AudioSource>();
			
			// set up audio
			if(audioSrc != null)
			{
				// The movie's sound track plays through this AudioSource, so it must be assigned
				// before either is started.
				audioSrc.audio.clip = movieTex.audioClip;
				
	            // Uses the player's master volume read at this moment; later changes do not reach
	            // this clip.
	            audioSrc.audio.volume = PlayerSettings.Instance.MasterVolume;
			}
			
			// play
			movieTex.Play();
			
			// Started right after the movie so picture and sound begin on the same frame.
			if(audioSrc != null)
				audioSrc.Play();
			
			// One frame is yielded after starting so that isPlaying can report true before the
			// loop tests it.
			yield return null;

		    // wait while the video plays
		    while (movieTex.isPlaying)
		    {
		        // once the user presses a key, go to main menu
		        if (Input.anyKeyDown || Input.touchCount != 0 || Input.GetMouseButton(0) || Input.GetMouseButton(1))
		            break;
				
				// Any key press, touch, or held left or right mouse button ends playback early.
				yield return null;
		    }
			
			// stop vid
			movieTex.Stop();
			
			// Stopped together with the movie whether it finished or was skipped.
			if(audioSrc != null)
				audioSrc.Stop();
			
			// start music
			SoundManager.StartSetIfNotPlaying( "OpenningMenu", String.Empty, true, false );

		    // switch screens
			MainMenu.Open();
		}
		
		
		/// <summary>
		/// Same start-up delay as the video path, so the menu opens at the same point either way.
		/// </summary>
		private static IEnumerator StraightToMainMenu()
		{
		    // wait for everything to instantiate, etc.
		    yield return new WaitForSeconds(.25f);

			// start music
			SoundManager.StartSetIfNotPlaying( "OpenningMenu", String.Empty, true, false );

		    // switch screens
			MainMenu.Open();
		}
        #endregion
    }
}
