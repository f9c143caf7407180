using UnityEngine;

/// <summary>
/// FingerUp toolbox component
/// </summary>
[AddComponentMenu( "FingerGestures/Toolbox/FingerUp" )]
public class TBFingerUp : TBComponent
{
    /// <summary>
    /// Callback that will be invoked when a finger release is recognized
    /// </summary>
    public event EventHandler<TBFingerUp> OnFingerUp;

    /// <summary>
    /// Message that will be sent when a finger release is recognized
    /// </summary>
    public Message message = new Message( "OnFingerUp" );

    /// <summary>
    /// Gets the amount of time (in seconds) that the finger was held down before being released
    /// </summary>
	/// <value>The time held down.</value>
    public float TimeHeldDown
    {
        get { return timeHeldDown; }
        private set { timeHeldDown = value; }
    }

    /// <summary>
    /// Only RaiseFingerUp writes this, through the private setter.
    /// </summary>
    private float timeHeldDown;

    /// <summary>
    /// Raises the finger up event.
    /// </summary>
    /// <returns><c>true</c>, if finger up was raised, <c>false</c> otherwise.</returns>
    /// <param name="fingerIndex">Finger index.</param>
    /// <param name="fingerPos">Finger position.</param>
    /// <param name="timeHeldDown">Time held down.</param>
    public bool RaiseFingerUp( int fingerIndex, Vector2 fingerPos, float timeHeldDown )
    {
        FingerIndex = fingerIndex;
        FingerPos = fingerPos;
        // The duration is set before notifying, so handlers and message receivers see this
        // release's hold time rather than the previous one's.
        TimeHeldDown = timeHeldDown;
		if( OnFingerUp != null )
            OnFingerUp( this );

        Send( message );

        // Always returns true, whether or not anyone is subscribed.
        return true;
    }
}
