using UnityEngine;

/// <summary>
/// FingerDown toolbox component
/// </summary>
[AddComponentMenu( "FingerGestures/Toolbox/FingerDown" )]
public class TBFingerDown : TBComponent
{
    /// <summary>
    /// Callback that will be invoked when a finger press is recognized
    /// </summary>
    public event EventHandler<TBFingerDown> OnFingerDown;

    /// <summary>
    /// Message that will be sent when a finger press is recognized
    /// </summary>
    public Message message = new Message( "OnFingerDown" );

    /// <summary>
    /// Raises the finger down event.
    /// </summary>
    /// <returns><c>true</c>, if finger down was raised, <c>false</c> otherwise.</returns>
    /// <param name="fingerIndex">Finger index.</param>
    /// <param name="fingerPos">Finger position.</param>
    public bool RaiseFingerDown(int fingerIndex, Vector2 fingerPos )
    {
        // Index and position are stored before the callback and message go out, so every listener
        // reads this press from the component.
        FingerIndex = fingerIndex;
        FingerPos = fingerPos;
        
		if( OnFingerDown != null )
            OnFingerDown( this );
        
        Send( message );

        // Always returns true. Nothing here can reject the press.
        return true;
    }
}
