using Cydato;
using UnityEngine;
using Xunit;

namespace Game.Tests.Engine
{
	/// <summary>
	/// The engine's frame loop as the game's components live in it, driven through Cydato's Timer:
	/// Awake when the object is active, Start before the first Update, Update only while enabled
	/// and active, scaled time, and Instantiate's copy of the serialised counter.
	/// </summary>
	public class FrameLoopTests
	{
		[Fact]
		public void ACountdownRunsFrameByFrameFiresOnceAndThenStopsUpdating()
		{
			var go = new GameObject("Countdown");
			var timer = go.AddComponent<Timer>();
			// Awake ran at AddComponent and switched the timer off until a count starts.
			Assert.False(timer.enabled);

			int fired = 0;
			timer.CountDown(1f);
			timer.onCounterFinishCallback = () => fired++;

			EngineLoop.RunFrame(0.4f);
			Assert.Equal(0.6f, timer.counter, 4);
			EngineLoop.RunFrame(0.4f);
			Assert.Equal(0, fired);
			EngineLoop.RunFrame(0.4f);
			Assert.Equal(1, fired);
			Assert.False(timer.enabled);

			// Disabled, it gets no more Update: the counter stays below zero and nothing fires again.
			EngineLoop.RunFrame(0.4f);
			Assert.Equal(-0.2f, timer.counter, 4);
			Assert.Equal(1, fired);
			Object.DestroyImmediate(go);
		}

		[Fact]
		public void AnInactiveObjectIsNotWokenOrUpdatedUntilItIsActivated()
		{
			var go = new GameObject("Sleeping");
			go.SetActive(false);
			var timer = go.AddComponent<Timer>();
			// No Awake yet, so the timer is still enabled.
			Assert.True(timer.enabled);
			timer.BeginCount();
			EngineLoop.RunFrame(0.5f);
			Assert.Equal(0f, timer.counter);

			go.SetActive(true);
			Assert.False(timer.enabled);
			Object.DestroyImmediate(go);
		}

		[Fact]
		public void TheCounterFollowsScaledTime()
		{
			var go = new GameObject("Slow motion");
			var timer = go.AddComponent<Timer>();
			timer.BeginCount();
			try
			{
				Time.timeScale = 0.5f;
				EngineLoop.RunFrame(1f);
				Time.timeScale = 0f;
				EngineLoop.RunFrame(1f);
			}
			finally
			{
				Time.timeScale = 1f;
			}
			Assert.Equal(0.5f, timer.counter, 4);
			Object.DestroyImmediate(go);
		}

		[Fact]
		public void InstantiateCopiesTheTreeAndTheSerialisedCounterButNotTheCallback()
		{
			var root = new GameObject("Panel");
			var child = new GameObject("Clock");
			child.transform.parent = root.transform;
			var timer = child.AddComponent<Timer>();
			timer.CountDown(5f);
			timer.onCounterFinishCallback = () => { };
			EngineLoop.RunFrame(1f);

			var copy = (GameObject)Object.Instantiate(root);
			var copiedTimer = copy.transform.Find("Clock").GetComponent<Timer>();

			Assert.NotSame(timer, copiedTimer);
			Assert.Same(copy.transform, copiedTimer.transform.parent);
			Assert.Equal(4f, copiedTimer.counter, 4);
			Assert.Null(copiedTimer.onCounterFinishCallback);
			// The copy's Awake switched it off: it does not count until started.
			Assert.False(copiedTimer.enabled);
			EngineLoop.RunFrame(1f);
			Assert.Equal(4f, copiedTimer.counter, 4);
			Assert.Equal(3f, timer.counter, 4);
			Object.DestroyImmediate(root);
			Object.DestroyImmediate(copy);
		}
	}
}
