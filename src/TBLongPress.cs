using UnityEngine;

/// <summary>
/// LongPress toolbox component
/// </summary>
[AddComponentMenu( "FingerGestures/Toolbox/LongPress" )]
public class TBLongPress : TBComponent
{
    /// <summary>
    /// Callback that will be invoked when a long press is recognized
    /// </summary>
    public event EventHandler<TBLongPress> OnLongPress;

    /// <summary>
    /// Message that will be sent when a long press is recognized
    /// </summary>
    public Message message = new Message( "OnLongPress" );

    /// <summary>
    /// Raises the long press event.
    /// </summary>
    /// <returns><c>true</c>, if long press was raised, <c>false</c> otherwise.</returns>
    /// <param name="fingerIndex">Finger index.</param>
    /// <param name="fingerPos">Finger position.</param>
    public bool RaiseLongPress( int fingerIndex, Vector2 fingerPos )
    {
        // The current finger is stored first, so the callback and the message both read this long
        // press rather than an earlier one.
        FingerIndex = fingerIndex;
        FingerPos = fingerPos;
		if( OnLongPress != null )
            OnLongPress( this );

        Send( message );

        // Always returns true. Nothing here can reject the press.
        return true;
    }
}
