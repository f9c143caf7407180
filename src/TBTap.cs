using UnityEngine;

/// <summary>
/// Tap toolbox component
/// </summary>
[AddComponentMenu( "FingerGestures/Toolbox/Tap" )]
public class TBTap : TBComponent
{
    /// <summary>
    /// Callback that will be invoked when a tap is recognized
    /// </summary>
    public event EventHandler<TBTap> OnTap;

    /// <summary>
    /// Type of tap recognized
    /// </summary>
    public TapMode tapMode;

    /// <summary>
    /// Message that will be sent when a tap is recognized
    /// </summary>
    public Message message = new Message( "OnTap" );

    /// <summary>
    /// RaiseTap never reads tapMode; it is only stored on the component.
    /// </summary>
    public enum TapMode
    {
        SingleTap,
        DoubleTap,
    }

    /// <summary>
    /// Raises the tap event.
    /// </summary>
    /// <returns><c>true</c>, if tap was raised, <c>false</c> otherwise.</returns>
    /// <param name="fingerIndex">Finger index.</param>
    /// <param name="fingerPos">Finger position.</param>
    public bool RaiseTap( int fingerIndex, Vector2 fingerPos )
    {
        // Both values are set before the event and the message, so either kind of listener sees
        // the tapped finger.
        FingerIndex = fingerIndex;
        FingerPos = fingerPos;
        if( OnTap != null )
            OnTap( this );

        Send( message );

        // Always returns true.
        return true;
    }
}
