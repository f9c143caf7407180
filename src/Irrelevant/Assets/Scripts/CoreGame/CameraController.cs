using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    /// <summary>
    /// Moves the main camera over the map. It sits on the main camera's object and looks down at
    /// a point of the map from a fixed pitch; LookAt and its kin choose the point, the compass
    /// direction the camera faces and how far back it stands. A move that is not instant glides
    /// there over MoveTime seconds. The camera keys move it step by step; a finger drag pans it and
    /// a pinch zooms it (InputManager hands them on).
    /// </summary>
    public class CameraController : MonoBehaviour, InputManager.IHotKeyConsumer
    {
        public enum CameraMode
        {
            Normal,
            Settlement,
            Flight
        }

        public static CameraController Instance;

        public static Transform CameraTransform
        {
            get { return Instance.transform; }
        }

        private const float Pitch = 50f;
        private const float MoveTime = 0.5f;
        private const float SettlementHeight = 250f;
        /// <summary>A held camera key's move a repeat, as a share of the height, at key scroll rate 1.</summary>
        private const float KeyStep = 0.05f;

        public CameraMode CurrentMode { get; private set; }

        private Vector3 startPos, targetPos;
        private Quaternion startRot, targetRot;
        private float moveTimeLeft;

        public Camera camera
        {
            get { return GetComponent<Camera>(); }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            InputManager.RegisterForHotKeyEvents(this, 0);
        }

        /// <summary>
        /// The camera keys (arrows and their letter alternates, Page Up and Page Down) move the
        /// view over the ground or nearer and further; each repeat of a held key moves it by a
        /// step that grows with the height and the player's key scroll rate.
        /// </summary>
        public bool OnKey(HotKey.HotKeyCommand command, bool down)
        {
            if (!down)
                return false;
            Vector3 forward = new Vector3(transform.forward.x, 0f, transform.forward.z).normalized;
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            float step = KeyStep * PlayerSettings.Instance.KeyScrollRate * Mathf.Max(transform.position.y, 1f);
            Vector3 move;
            switch (command)
            {
                case HotKey.HotKeyCommand.CameraLeft: move = -right * step; break;
                case HotKey.HotKeyCommand.CameraRight: move = right * step; break;
                case HotKey.HotKeyCommand.CameraForward: move = forward * step; break;
                case HotKey.HotKeyCommand.CameraBack: move = -forward * step; break;
                case HotKey.HotKeyCommand.CameraZoomIn: move = transform.forward * step; break;
                case HotKey.HotKeyCommand.CameraZoomOut: move = -transform.forward * step; break;
                default: return false;
            }
            Move(transform.position + move, transform.rotation, true);
            return true;
        }

        /// <summary>
        /// A finger dragged from one screen point to another: the ground under the first comes
        /// under the second.
        /// </summary>
        public void Drag(Vector2 from, Vector2 to)
        {
            Vector3 a, b;
            if (Ground(from, out a) && Ground(to, out b))
                Move(transform.position + a - b, transform.rotation, true);
        }

        /// <summary>
        /// Two fingers around a screen point moved factor times as far apart: the view nears the
        /// ground there by as much (a factor below 1 backs away).
        /// </summary>
        public void Pinch(Vector2 centre, float factor)
        {
            Vector3 point;
            if (factor > 0f && Ground(centre, out point))
                Move(point + (transform.position - point) / factor, transform.rotation, true);
        }

        /// <summary>The point at sea level under a screen point, if the view reaches it.</summary>
        private bool Ground(Vector2 screenPos, out Vector3 point)
        {
            Ray ray = camera.ScreenPointToRay(screenPos);
            float enter;
            bool hit = new Plane(Vector3.up, new Vector3(0f, HeightMapManager.SeaLevel, 0f)).Raycast(ray, out enter);
            point = ray.GetPoint(enter);
            return hit;
        }

        private void Update()
        {
            if (moveTimeLeft <= 0f)
                return;
            moveTimeLeft -= Time.deltaTime;
            float t = 1f - Mathf.Clamp01(moveTimeLeft / MoveTime);
            transform.position = Vector3.Lerp(startPos, targetPos, t);
            transform.rotation = Quaternion.Slerp(startRot, targetRot, t);
        }

        private void Move(Vector3 pos, Quaternion rot, bool instant)
        {
            targetPos = pos;
            targetRot = rot;
            if (instant)
            {
                moveTimeLeft = 0f;
                transform.position = pos;
                transform.rotation = rot;
                return;
            }
            startPos = transform.position;
            startRot = transform.rotation;
            moveTimeLeft = MoveTime;
        }

        /// <summary>
        /// Looks at target from distance away, facing along direction's compass heading.
        /// </summary>
        public void LookAt(Vector3 target, Vector3 direction, float distance, bool instant = false)
        {
            Vector3 flat = new Vector3(direction.x, 0f, direction.z);
            if (flat.sqrMagnitude < 1e-6f)
                flat = Vector3.forward;
            flat = flat.normalized;
            float pitch = Pitch * Mathf.Deg2Rad;
            Vector3 pos = target - flat * (distance * Mathf.Cos(pitch)) + Vector3.up * (distance * Mathf.Sin(pitch));
            Move(pos, Quaternion.LookRotation(target - pos, Vector3.up), instant);
        }

        public void LookAtFromHeight(Vector3 target, Vector3 direction, float height, bool instant)
        {
            LookAt(target, direction, height / Mathf.Sin(Pitch * Mathf.Deg2Rad), instant);
        }

        public void LookAtMaintainingHeight(Vector3 target, Vector3 direction, bool instant)
        {
            LookAtFromHeight(target, direction, transform.position.y - target.y, instant);
        }

        public void LookAtMaintianingHeightAndDirection(Vector3 target, bool instant)
        {
            LookAtMaintainingHeight(target, transform.forward, instant);
        }

        public void MoveInstant(Vector3 pos, Vector3 eulerAngles)
        {
            Move(pos, Quaternion.Euler(eulerAngles), true);
        }

        public void MoveTo(Vector3 pos, Vector3 eulerAngles)
        {
            Move(pos, Quaternion.Euler(eulerAngles), false);
        }

        /// <summary>
        /// Back to the normal view over the centre of a newly loaded map.
        /// </summary>
        public void OnNewMap()
        {
            CurrentMode = CameraMode.Normal;
            SPos centre = new SPos(SMap.CurWidth / 2, SMap.CurHeight / 2);
            LookAt(SMap.SquareCenterToWorld(centre), Vector3.forward, 400f, true);
        }

        /// <summary>
        /// Looks down at a settlement; with skipIfOnScreen the camera stays put while the
        /// settlement is already in view.
        /// </summary>
        public void SetSettlementMode(SPos square, bool instant, bool skipIfOnScreen)
        {
            CurrentMode = CameraMode.Settlement;
            Vector3 pos = SMap.SquareCenterToWorld(square);
            if (skipIfOnScreen)
            {
                Vector3 vp = camera.WorldToViewportPoint(pos);
                if (vp.z > 0f && vp.x >= 0f && vp.x <= 1f && vp.y >= 0f && vp.y <= 1f)
                    return;
            }
            LookAtFromHeight(pos, Vector3.forward, SettlementHeight, instant);
        }

        public void SetNormalMode()
        {
            CurrentMode = CameraMode.Normal;
        }
    }
}
