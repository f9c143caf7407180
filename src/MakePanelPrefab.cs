using System.Collections.Generic;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

/// <summary>
/// Sits on a front-end panel and links its buttons to other panels: clicking the button named
/// buttonNames[i] hides this panel and shows the panel named linkedPanels[i].
/// </summary>
public class MakePanelPrefab : MonoBehaviour {
	public string[] buttonNames = new string[0];
	public string[] linkedPanels = new string[0];

	public void ConnectLinks(List<GameObject> panels) {
		for (int i = 0; i < buttonNames.Length && i < linkedPanels.Length; ++i) {
			GameObject button = ObjectHelper.GetChildByName(gameObject, buttonNames[i]);
			GameObject target = panels.Find(p => p.name == linkedPanels[i]);
			if (button == null || target == null)
				continue;
			EventListenerEx.Get(button).onClick += go => {
				NGUITools.SetActive(gameObject, false);
				NGUITools.SetActive(target, true);
			};
		}
	}
}
