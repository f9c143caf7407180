using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.UI.HUD;
using UnityEngine;
using Xunit;

namespace Game.Tests.Gestures
{
	/// <summary>
	/// The gesture toolbox components and the UI's sticky button, driven by the events that the host
	/// reports to the gesture kit and the UI kit.
	/// </summary>
	public class GestureTests
	{
		/// <summary>Receives the tap message that TBTap sends to its object.</summary>
		class TapReceiver : MonoBehaviour
		{
			public TBTap tapped;

			void OnTap(TBTap tap) { tapped = tap; }
		}

		/// <summary>Records the look that the button shows.</summary>
		class RecordingStickyButton : Custom.NGUI.StickyPressButton
		{
			public State shown;

			public override void SetState(State state, bool immediate)
			{
				shown = state;
				base.SetState(state, immediate);
			}
		}

		[Fact]
		public void EachToolboxGestureReachesItsEventWithItsFingerAndATapTheMessageReceiver()
		{
			var go = new GameObject("Gesture target");
			var tap = go.AddComponent<TBTap>();
			var down = go.AddComponent<TBFingerDown>();
			var up = go.AddComponent<TBFingerUp>();
			var longPress = go.AddComponent<TBLongPress>();
			var receiver = go.AddComponent<TapReceiver>();
			TBComponent raised = null;
			tap.OnTap += t => raised = t;
			down.OnFingerDown += t => raised = t;
			up.OnFingerUp += t => raised = t;
			longPress.OnLongPress += t => raised = t;

			FingerGestures.ReportTap(go, 1, new Vector2(30f, 40f));

			Assert.Same(tap, raised);
			Assert.Same(tap, receiver.tapped);
			Assert.Equal(1, receiver.tapped.FingerIndex);
			Assert.Equal(new Vector2(30f, 40f), receiver.tapped.FingerPos);

			FingerGestures.ReportFingerDown(go, 2, new Vector2(50f, 60f));
			Assert.Same(down, raised);
			Assert.Equal(2, down.FingerIndex);
			Assert.Equal(new Vector2(50f, 60f), down.FingerPos);
			FingerGestures.ReportFingerUp(go, 3, new Vector2(70f, 80f), 0.5f);
			Assert.Same(up, raised);
			Assert.Equal(3, up.FingerIndex);
			Assert.Equal(new Vector2(70f, 80f), up.FingerPos);
			Assert.Equal(0.5f, up.TimeHeldDown);
			FingerGestures.ReportLongPress(go, 4, new Vector2(90f, 100f));
			Assert.Same(longPress, raised);
			Assert.Equal(4, longPress.FingerIndex);
			Assert.Equal(new Vector2(90f, 100f), longPress.FingerPos);
			Object.DestroyImmediate(go);
		}

		[Fact]
		public void AnObjectFollowsTheFingerAtItsDistanceFromTheCameraUntilDisabled()
		{
			// The scene has one main camera: this one.
			foreach (GameObject other in GameObject.FindGameObjectsWithTag("MainCamera"))
				Object.DestroyImmediate(other);
			var camObject = new GameObject("Gesture camera");
			camObject.tag = "MainCamera";
			camObject.transform.position = new Vector3(500f, 0f, 0f);
			var cam = camObject.AddComponent<Camera>();
			var follower = new GameObject("Follower");
			follower.transform.position = new Vector3(503f, 4f, 10f);
			var move = follower.AddComponent<MoveToFinger>();

			FingerGestures.ReportFingerDown(null, 0, new Vector2(cam.pixelWidth / 2f, cam.pixelHeight / 2f));
			Vector3 p = follower.transform.position;
			Assert.Equal(500f, p.x, 3);
			Assert.Equal(0f, p.y, 3);
			Assert.Equal(10f, p.z, 3);

			move.enabled = false;
			FingerGestures.ReportFingerDown(null, 0, Vector2.zero);
			Assert.Equal(p, follower.transform.position);
			Object.DestroyImmediate(follower);
			Object.DestroyImmediate(camObject);
		}

		[Fact]
		public void AStickyButtonStaysPressedThroughReleaseAndHoverUntilSetPressedFalse()
		{
			var go = new GameObject("Sticky button");
			var button = go.AddComponent<RecordingStickyButton>();

			UICamera.Hover(go);
			UICamera.Press(go, true);
			UICamera.Press(go, false);
			UICamera.Hover(null);
			UICamera.Hover(go);
			Assert.Equal(UIButton.State.Pressed, button.shown);

			button.SetPressed(false);
			Assert.Equal(UIButton.State.Hover, button.shown);
			UICamera.Hover(null);
			Assert.Equal(UIButton.State.Normal, button.shown);
			Object.DestroyImmediate(go);
		}
	}

	/// <summary>Fingers on the map in a game, reported to the gesture kit as the host reports them.</summary>
	[Collection("Game world")]
	public class MapGestureTests
	{
		[Fact]
		public void OnTheMapATapSelectsADragPansAndAPinchZooms()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				UnitStack garrison = UnitStack.OfPlayer(GameController.CurrentPlayer).First();
				FingerGestures.ReportTap(null, 0, Camera.main.WorldToScreenPoint(garrison.Avatar.GetBannerWorldPos()));
				Assert.Same(garrison, StackUIManager.SelectedStack);

				// The ground under the finger follows it: the view moves the other way.
				Transform camera = Camera.main.transform;
				Vector3 before = camera.position;
				FingerGestures.ReportFingerDown(null, 0, new Vector2(640f, 360f));
				FingerGestures.ReportFingerUp(null, 0, new Vector2(540f, 360f), 0.2f);
				Assert.True(camera.position.x > before.x);
				Assert.Equal(before.y, camera.position.y, 3);
				// one that begins on a HUD button is the button's: the view stays
				before = camera.position;
				GameObject tech = GameObject.Find("Image Button Tech");
				UICamera.hoveredObject = tech;
				FingerGestures.ReportFingerDown(tech, 0, new Vector2(1200f, 70f));
				FingerGestures.ReportFingerUp(tech, 0, new Vector2(1000f, 70f), 0.2f);
				UICamera.hoveredObject = null;
				Assert.Equal(before, camera.position);

				// Two fingers twice as far apart halve the view's distance to the ground between them.
				before = camera.position;
				FingerGestures.ReportFingerDown(null, 0, new Vector2(600f, 360f));
				FingerGestures.ReportFingerDown(null, 1, new Vector2(680f, 360f));
				FingerGestures.ReportFingerUp(null, 1, new Vector2(720f, 360f), 0.2f);
				Assert.Equal(before, camera.position);
				FingerGestures.ReportFingerUp(null, 0, new Vector2(560f, 360f), 0.2f);
				float sea = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.SeaLevel;
				Assert.Equal((before.y - sea) / 2f + sea, camera.position.y, 1);
			}
		}

		[Fact]
		public void AFingerTapOnTheEndTurnButtonEndsTheTurnAndSelectsNothingUnderIt()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				// the finger over the button, where the garrison shows: the gesture kit's tap, and the UI kit's click
				UnitStack garrison = UnitStack.OfPlayer(GameController.CurrentPlayer).First();
				GameObject endTurn = GameObject.Find("Image Button EndTurn");
				UICamera.hoveredObject = endTurn;
				FingerGestures.ReportTap(endTurn, 0, Camera.main.WorldToScreenPoint(garrison.Avatar.GetBannerWorldPos()));
				UICamera.hoveredObject = null;
				Assert.Null(StackUIManager.SelectedStack);
				scene.EndTurn(0);
				Assert.Equal(2, GameController.CurrentTurn);
			}
		}
	}
}
