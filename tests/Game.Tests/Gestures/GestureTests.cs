using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.UI.HUD;
using UnityEngine;
using Xunit;

namespace Game.Tests.Gestures
{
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
