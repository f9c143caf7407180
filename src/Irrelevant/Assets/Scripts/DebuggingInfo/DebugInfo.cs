namespace Irrelevant.Assets.Scripts.DebuggingInfo
{
using UnityEngine;

/// <summary>
///   Information that the debug list will store. This information will be stored int
///   debug log file
/// </summary>
public class DebugInfo
{
    #region Public Properties

    public string m_msg { get; set; }

    public string m_area { get; set; }

    public string m_debugdest { get; set; }

    public int m_timeStamp { get; set; }

    public string m_type { get; set; }

    #endregion

    #region Methods

    private void Start()
    {
    }

    private void Update()
    {
    }

    #endregion
}
}
