using UnityEngine;

namespace Custom.NGUI
{
    /// <summary>
    /// The button stays pressed until SetPressed(false) is called. Releasing, hovering and dragging
    /// out never clear the pressed state.
    /// </summary>
    public class StickyPressButton : UIButton
    {
        private bool stickyPressed = false;

        public void SetPressed(bool newState)
        {
            stickyPressed = newState;

            if (newState)
                SetState(State.Pressed, false);
            else
            {
                // On release, the button returns to the hover state if the pointer is still over
                // it, so it does not show a normal look under the cursor.
                if (UICamera.hoveredObject == gameObject)
                    SetState(State.Hover, false);
                else
                    SetState(State.Normal, false);
            }
        }

        /// <summary>
        /// Ought to perform the same as the base functionality, but needed to override to ensure that
        /// press is persistant, and hover/drag behaviour does not reset pressed state.
        /// </summary>
        protected override void OnPress(bool isPressed)
        {
            // Prevent unpressing positional behaviours
            if (isPressed == false)
                return;

            // The flag is set before calling the base method so the hover and drag-out overrides
            // ignore events from this point on.
            stickyPressed = true;
            base.OnPress(isPressed);
        }

        /// <summary>
        /// Prevent hover behaviours from overiding the sticky press state
        /// </summary>
        protected override void OnHover(bool isOver)
        {
            if (stickyPressed == false)
                base.OnHover(isOver);
        }

        /// <summary>
        /// Also viewed as unhover behaviour. There is no need to reset the state as Hover state lasts for light-test colour settings. 
        /// </summary>
        protected override void OnDragOut()
        {
            if (stickyPressed == false)
                base.OnDragOut();
        }

        /// <summary>
        /// Same as drag-out. There is no need to have this method here, except to show that everything was considered.
        /// </summary>
        protected override void OnDragOver()
        {
            base.OnDragOver();
        }

    }
}
