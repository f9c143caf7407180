// Stand-in for the NGUI UI kit's tweens and animation starter: a tween moves its value from one
// end to the other over its duration, one step per frame in Update, forward or back.
// ActiveAnimation applies the enable and disable conditions; animation clips are art and are not played.
using UnityEngine;

namespace AnimationOrTween
{
	public enum Direction { Forward = 1 }
	public enum EnableCondition { DoNothing, EnableThenPlay }
	public enum DisableCondition { DoNotDisable = 0 }
}

/// <summary>Base of the tweens: a factor from 0 (start) to 1 (end) that runs while the tween is enabled, then disables it.</summary>
public abstract class UITweener : MonoBehaviour
{
	public float duration = 1f;

	float mFactor;
	float mDirection = 1f;

	/// <summary>Sets the value for a factor from 0 to 1.</summary>
	protected abstract void OnUpdate(float factor);

	/// <summary>Runs the tween towards its end (forward) or its start.</summary>
	public void Play(bool forward)
	{
		mDirection = forward ? 1f : -1f;
		enabled = true;
	}

	public void PlayForward() { Play(true); }

	public void PlayReverse() { Play(false); }

	/// <summary>Goes back to the start of the current direction.</summary>
	public void ResetToBeginning()
	{
		mFactor = mDirection > 0f ? 0f : 1f;
		OnUpdate(mFactor);
	}

	protected void Update()
	{
		mFactor = duration > 0f ? Mathf.Clamp01(mFactor + mDirection * Time.deltaTime / duration) : (mDirection > 0f ? 1f : 0f);
		OnUpdate(mFactor);
		if ((mDirection > 0f && mFactor >= 1f) || (mDirection < 0f && mFactor <= 0f))
			enabled = false;
	}

	/// <summary>Restarts a tween from factor 0, forward.</summary>
	protected void Restart(float duration)
	{
		this.duration = duration;
		mDirection = 1f;
		mFactor = 0f;
		enabled = true;
		if (duration <= 0f)
			Update();
	}
}

/// <summary>Moves its object's local position from 'from' to 'to'.</summary>
public class TweenPosition : UITweener
{
	public Vector3 from;
	public Vector3 to;

	protected override void OnUpdate(float factor)
	{
		transform.localPosition = Vector3.Lerp(from, to, factor);
	}

	/// <summary>Moves go from where it is to pos over duration seconds.</summary>
	public static TweenPosition Begin(GameObject go, float duration, Vector3 pos)
	{
		TweenPosition tp = go.GetComponent<TweenPosition>();
		if (tp == null) tp = go.AddComponent<TweenPosition>();
		tp.from = go.transform.localPosition;
		tp.to = pos;
		tp.Restart(duration);
		return tp;
	}
}

/// <summary>Starts an object's animation with enable and disable conditions.</summary>
public class ActiveAnimation : MonoBehaviour
{
	/// <summary>
	/// Plays the clip (by name, empty for the default) in a direction. The object is activated
	/// first when the enable condition says so; as no clip runs here, the animation ends at once and
	/// the object is deactivated when the disable condition matches the direction.
	/// </summary>
	public static ActiveAnimation Play(Animation anim, string clipName, AnimationOrTween.Direction playDirection,
		AnimationOrTween.EnableCondition enableBeforePlay, AnimationOrTween.DisableCondition disableCondition)
	{
		GameObject go = anim.gameObject;
		if (!go.activeInHierarchy)
		{
			if (enableBeforePlay != AnimationOrTween.EnableCondition.EnableThenPlay) return null;
			NGUITools.SetActive(go, true);
		}
		ActiveAnimation aa = go.GetComponent<ActiveAnimation>();
		if (aa == null) aa = go.AddComponent<ActiveAnimation>();
		if (disableCondition != AnimationOrTween.DisableCondition.DoNotDisable && (int)disableCondition == (int)playDirection)
			NGUITools.SetActive(go, false);
		return aa;
	}
}
