/*
 * Plays a sprite-sheet animation by shrinking the material's texture scale to one cell and moving
 * the texture offset from cell to cell. Animate reads the texture size, derives the grid, frame
 * count and per-cell step, and enables the component. Update then advances one frame whenever the
 * hold time has passed, and stops after the set number of loops. The frame setter relies on grid
 * fields that Animate fills, so Animate must run before frame is set.
 */
using System;

using UnityEngine;

using Random = UnityEngine.Random;
using Cydato;

public class AnimateTexture : MonoBehaviour
{
    #region Fields

    [SerializeField]
    private float m_fps;

    [SerializeField]
    private Vector2 m_frameSize = Vector2.zero;

    [SerializeField]
    private bool m_playOnAwake;

    [SerializeField]
    private bool m_randomStartFrame = true;

    [SerializeField]
    private bool m_firstFrameAtTopLeft = false;

    /// <summary>
    /// Extra passes after the first: a negative value loops forever, 0 plays the sheet once and 1
    /// plays it twice before stopping.
    /// </summary>
    [SerializeField]
    private int m_numLoop = -1;

    private float m_frameHoldTime;

    private float m_time;

    private int m_frame;

    private int m_numFrameX;

    private int m_numFrameY;

    private int m_maxFrame;

    private Material m_material;

    private Texture m_texture;

    private Vector2 m_offset = Vector2.zero;

    private int m_loopCount;

    #endregion

    #region Public Properties

    public float fps
    {
        get
        {
            return m_fps;
        }

        set
        {
            m_fps = value;
        }
    }

    public Vector2 frameSize
    {
        get
        {
            return m_frameSize;
        }

        set
        {
            m_frameSize = value;
        }
    }

    public bool randomStartFrame
    {
        get
        {
            return m_randomStartFrame;
        }

        set
        {
            m_randomStartFrame = value;
        }
    }

    public bool firstFrameAtTopLeft
    {
        get
        {
            return m_firstFrameAtTopLeft;
        }

        set
        {
            m_firstFrameAtTopLeft = value;
        }
    }

    public Action onAnimEndCallback
    {
        get;
        set;
    }

    #endregion

    #region Methods

    private void Start()
    {
        if (m_playOnAwake)
        {
            Animate();
        }
        else
        {
            // Disabling here keeps Update from running until Animate enables the component again.
            enabled = false;
        }
    }

    public void Animate()
    {
        Animate(0);

        if (m_randomStartFrame)
        {
            FastRandom r = new FastRandom((int)(Time.realtimeSinceStartup));
            // Replaces the frame 0 that Animate(0) just set; the seed is the whole number of
            // seconds since startup.
            frame = r.Range(m_maxFrame);
        }
    }

    public void Animate(int firstFrame)
    {
        m_material = renderer.material;
        m_texture = m_material.mainTexture;

        // fps and frameSize are read only here, so changing them later takes effect on the next
        // Animate call.
        m_frameHoldTime = 1.0f / m_fps;
        m_numFrameX = (int)(m_frameSize.x > 0 ? m_texture.width / m_frameSize.x : 1);
        m_numFrameY = (int)(m_frameSize.y > 0 ? m_texture.height / m_frameSize.y : 1);

        m_offset.x = m_frameSize.x / m_texture.width;
        m_offset.y = m_frameSize.y / m_texture.height;

        // For example, a 256x128 texture with 64x64 cells gives 4 columns, 2 rows and (2-1)*4+4 =
        // 8 frames. An axis whose size is 0 counts as a single cell.
        m_maxFrame = (m_numFrameY - 1) * (m_numFrameX) + m_numFrameX;

        m_material.mainTextureScale = new Vector2(1.0f / m_numFrameX, 1.0f / m_numFrameY);

        frame = firstFrame;
        m_time = 0.0f;
        m_loopCount = 0;
        enabled = true;
    }

    public int frame
    {
        get
        {
            return m_frame;
        }

        set
        {
            Vector2 offset = Vector2.zero;
            // On that 4x2 grid, frame 5 lands in column 5 % 4 = 1 and row 5 / 4 = 1, so x = 0.25.
            // With rows 0.5 high, y is 0.5, or 1 - 0.5 - 0.5 = 0 when rows count down from the
            // top.
            offset.x = (value % m_numFrameX) * m_offset.x;
            if (m_firstFrameAtTopLeft)
            {
                offset.y = 1.0f - m_offset.y - (value / m_numFrameX) * m_offset.y;
            }
            else
            {
                offset.y = (value / m_numFrameX) * m_offset.y;
            }

            m_frame = value;
            m_material.mainTextureOffset = offset;
        }
    }

    private bool CanAnimate()
    {
        // m_maxFrame stays 0 until Animate has run, so enabling the component without Animate only
        // disables it again.
        return null != renderer && null != renderer.material && null != renderer.material.mainTexture && m_fps > 0
               && Vector2.zero != m_frameSize && m_maxFrame > 0 && (m_frameSize.x > 0 || m_frameSize.y > 0);
    }

    private void Update()
    {
        if (!CanAnimate())
        {
            enabled = false;
            return;
        }

        m_time += Time.deltaTime;
        if (m_time >= m_frameHoldTime)
        {
            // A loop is counted only after the last frame has finished its hold, so the last frame
            // is shown in full before the callback.
            if (frame == (m_maxFrame - 1) && m_numLoop >= 0)
            {
                ++m_loopCount;
                if (m_loopCount > m_numLoop)
                {
                    if (onAnimEndCallback != null)
                    {
                        onAnimEndCallback();
                    }

                    enabled = false;
                    return;
                }
            }

            // The timer is reset rather than reduced, so at most one frame advances per Update and
            // any leftover time is dropped.
            frame = (frame + 1) % m_maxFrame;
            m_time = 0.0f;
        }
    }

    #endregion
}
