using UnityEngine;

public class MoveToFinger : MonoBehaviour
{
	void OnEnable()
	{
		// register for events
		FingerGestures.OnFingerDown += OnFingerDown;
	}
	
	/// <summary>
	/// The event is static, so without this it would keep calling this component after it is
	/// disabled.
	/// </summary>
	void OnDisable()
	{
		// unregister
		FingerGestures.OnFingerDown -= OnFingerDown;
	}
	
	void OnFingerDown( int fingerIndex, Vector2 fingerPos )
	{
		transform.position = GetWorldPos( fingerPos );
	}

	Vector3 GetWorldPos( Vector2 screenPos )
	{
		// notice how we move the shape relative to the screen plane
		Camera cam = Camera.main;
		// The camera-to-object z distance is the depth, so the object follows the finger but keeps
		// its current distance from the camera.
		return cam.ScreenToWorldPoint( new Vector3( screenPos.x, screenPos.y, Mathf.Abs(transform.position.z - cam.transform.position.z) ) );
	}
}
