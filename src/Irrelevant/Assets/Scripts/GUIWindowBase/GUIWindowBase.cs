/*
 * Base class for pages GUIManager hosts: it sets name and size, calls Init once, then calls
 * Activate on each draw.
 */
namespace Irrelevant.Assets.Scripts.GUIWindowBase
{
    public class GUIWindowBase {
        public string m_winname = string.Empty;
        public float m_guixsize = 0;
        public float m_guiysize = 0;

        public GUIWindowBase() {
        }

        public virtual void Activate() {
        }

        public virtual void Init() {
        }
    }
}
