/*
 * Static helpers for NGUI layouts in a Unity scene. They find components by index or type name,
 * and find objects by slash-separated paths. They also build such paths back, clone and size
 * sprites and labels, hit-test and reorder widgets, nudge scroll views, and lay out repeated rows.
 * The path search (GetNamedObject and both GetNamedChild overloads) joins names with "/".
 * GetHeirarchicalName yields paths that include the root, in the form GetNamedObject expects.
 * GetHeirarchicalNameEx drops the root, as GetNamedChild(parent, name) expects. The only outside
 * state read is the HUD camera that GetTopWidgetAtScreenPos takes from CreateHUD.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.NGUI
{

    internal static class NGUIUtils
    {
        /// <summary>
        /// Returns the zero-based position of source among the components GetComponents finds for
        /// source's runtime type on sourceObject, or -1 if none of them is source, for example when
        /// source sits on another object.
        /// </summary>
        public static int GetComponentIndex(GameObject sourceObject, Component source)
        {
            Component[] a = sourceObject.GetComponents(source.GetType());
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == source)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Walks every component in order and counts those whose full type name, as Type.ToString
        /// gives it with the namespace, equals compName; index picks the nth match, so index 1
        /// skips the first match and returns the second. Returns null when there are too few
        /// matches or index is negative, because the count then never reaches zero.
        /// </summary>
        internal static Component GetNamedComponent(GameObject obj, string compName, int index)
        {
            Component[] componentArray = obj.GetComponents(typeof(Component));

            foreach (Component c in componentArray)
            {
                if (c.GetType().ToString() == compName)
                {
                    if (index == 0)
                        return c;
                    index--;
                }
            }
            return null;
        }

        /// <summary>
        /// For use in editor, a component of type t must be present on the gameobject returned.
        /// </summary>
        public static GameObject GetParentWithComponent(GameObject go, Type t)
        {
            // The walk starts at go itself, so go wins if it has the component, then climbs parent
            // by parent and gives null after passing the scene root.
            for (GameObject g = go; g != null; g = g.transform.parent != null ? g.transform.parent.gameObject : null)
                if (g.GetComponent(t) != null)
                    return g;

            return null;
        }

        /// <summary>
        /// Searches only below parent: each child starts with an empty prefix, so parent's own name
        /// is not in the path and "A/B" matches B under child A. The first depth-first match in
        /// child order wins.
        /// </summary>
        public static GameObject GetNamedChild(GameObject parent, string objName)
        {
            foreach (Transform child in parent.transform)
            {
                GameObject foundObject = GetNamedChild(string.Empty, child.gameObject, objName);
                if (foundObject != null)
                    return foundObject;
            }

            return null;
        }

        /// <summary>
        /// Builds this node's path by appending its name to prefix; for example, prefix "Root" and
        /// node "Panel" give "Root/Panel". The node is tested before its children, so the
        /// shallowest match along the first matching branch is returned.
        /// </summary>
        public static GameObject GetNamedChild(string prefix, GameObject parent, string objName)
        {
            string name;
            if (!string.IsNullOrEmpty(prefix))
                name = prefix + "/" + parent.name;
            else
                name = parent.name;

            // The whole path is compared, so a bare name only matches an object at the top level
            // of the search.
            if (name == objName)
                return parent;

            foreach (Transform child in parent.transform)
            {
                GameObject foundObject = GetNamedChild(name, child.gameObject, objName);
                if (foundObject != null)
                    return foundObject;
            }

            return null;
        }

        /// <summary>
        /// Each object in the list supplies the first path segment. The root is tested first, then
        /// its children are searched with the root's name as prefix, list by list in order. Returns
        /// null when nothing in any list matches.
        /// </summary>
        public static GameObject GetNamedObject(List<GameObject> targetObjects, string objName)
        {
            foreach (GameObject sceneObject in targetObjects)
            {
                string prefix = sceneObject.name;

                if (prefix == objName)
                    return sceneObject;

                foreach (Transform child in sceneObject.transform)
                {
                    GameObject foundObject = GetNamedChild(prefix, child.gameObject, objName);
                    if (foundObject != null)
                        return foundObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Calculates the path from untilParent that will find go
        /// </summary>
        public static string GetHeirarchicalName(GameObject go, GameObject untilParent)
        {
            // Asking for the path of the stop object itself gives just its name.
            if (go == untilParent)
                return go.name;

            string result = go.name;
            Transform t = go.transform.parent;
            // Climbs through the ancestors, prefixing each one including untilParent itself. For
            // Root/Panel/Button with untilParent Root this gives "Root/Panel/Button". If
            // untilParent is not an ancestor, the loop runs up to the scene root.
            for (; t != null; t = t.parent)
            {
                result = t.name + "/" + result;
                if (t.gameObject == untilParent)
                    break;
            }
            return result;
        }

        public static string GetHeirarchicalNameEx(GameObject go, GameObject untilParent)
        {
            // Same climb as GetHeirarchicalName, but the stop test comes before the prefix, so
            // untilParent's name is left out.
            if (go == untilParent)
                return go.name;

            string result = go.name;
            Transform t = go.transform.parent;
            for (; t != null; t = t.parent)
            {
                // For Root/Panel/Button with untilParent Root this gives "Panel/Button", the form
                // that GetNamedChild(Root, name) searches.
                if (t.gameObject == untilParent)
                    break;
                result = t.name + "/" + result;
            }
            return result;
        }

        /// <summary>
        /// Sizes a widget to whatever the sprite within is, including the sprite's padding.
        /// </summary>
        public static void SizeFromAtlas(UISprite s)
        {
            UISpriteData spData = s.GetAtlasSprite();

            // GetAtlasSprite gives null when spriteName is not in the atlas; the error is logged
            // and the widget keeps its old size.
            if (spData == null)
            {
                MyDebug.Error("UI", "Sprite not in atlas " + s.spriteName);
            }
            else
            {
                // Padding adds to the trimmed sprite size; for example, width 30 with left padding
                // 2 and right padding 3 gives 35.
                s.width = spData.width + spData.paddingLeft + spData.paddingRight;
                s.height = spData.height + spData.paddingTop + spData.paddingBottom;
            }

        }

        /// <summary>
        /// Extension method. Passing true also reaches sprites under inactive children and on obj
        /// itself, and they are toggled before obj's own active flag changes.
        /// </summary>
        public static void EnableObjectAndSprites(this GameObject obj, bool toggle)
        {
            // Get all UISprites in a child parent structure and enable disable them.

            UISprite[] sprites = obj.GetComponentsInChildren<UISprite>(true);
            foreach (UISprite s in sprites)
            {
                s.enabled = toggle;
            }
            obj.SetActive(toggle);

        }

        public static UISprite AddCardItem(GameObject parent, UISprite template, string objName)
        {

            // The new sprite is a fresh child of parent; it is returned disabled, so the caller
            // must enable it once it is ready to show.
            UISprite spr = NGUITools.AddChild<UISprite>(parent);
            CopySpriteInfo(template, spr);

            spr.enabled = false;
            spr.name = objName;
            return spr;
        }

        public static UILabel AddCardLabel(GameObject parent, UILabel template, string objName)
        {
            // Same pattern as AddCardItem: a new child label is styled from the template and
            // returned disabled under the given name.
            UILabel label = NGUITools.AddChild<UILabel>(parent);
            NGUIUtils.CopyLabelInfo(template, label);

            label.enabled = false;
            label.name = objName;
            return label;
        }

        public static void OffsetWidgetPositions(List<UIWidget> widgets, Vector3 offset)
        {
            foreach (UIWidget w in widgets)
            {
                // The offset is subtracted, so each widget moves opposite to the offset vector.
                w.transform.localPosition -= offset;
            }
        }

        public static void CopySpriteInfo(UISprite template, UISprite target)
        {
            target.width = template.width;
            target.height = template.height;
            target.transform.localPosition = template.transform.localPosition;
            target.transform.localRotation = template.transform.localRotation;
            target.atlas = template.atlas;
            target.spriteName = template.spriteName;
            // Position is copied first, and rawPivot changes the pivot without moving the
            // transform, so the copied position is kept as is.
            target.rawPivot = template.pivot;
            target.color = template.color;
            target.depth = template.depth;
            target.type = template.type;
            target.fillDirection = template.fillDirection;
        }

        public static void CopyLabelInfo(UILabel template, UILabel target)
        {
            target.transform.localPosition = template.transform.localPosition;
            target.transform.localRotation = template.transform.localRotation;
            target.ambigiousFont = template.ambigiousFont;

            target.rawPivot = template.pivot;
            target.color = template.color;
            target.depth = template.depth;
            target.effectStyle = template.effectStyle;
            target.effectDistance = template.effectDistance;
            target.effectColor = template.effectColor;
            target.fontSize = template.fontSize;
            target.fontStyle = template.fontStyle;
            target.height = template.height;
            target.width = template.width;
            target.maxLineCount = template.maxLineCount;
            target.multiLine = template.multiLine;
            target.overflowMethod = template.overflowMethod;
            target.supportEncoding = template.supportEncoding;
            target.symbolStyle = template.symbolStyle;
            // The template's text is copied too, so a new label shows the template's text until
            // the caller sets its own.
            target.text = template.text;

        }

        public static void SetSpritePerfectly(this UISprite sp, string newSpriteName)
        {
            // The name must be set first, because SizeFromAtlas looks the sprite up by spriteName;
            // pixel-perfect snapping runs last on the padded size.
            sp.spriteName = newSpriteName;
            SizeFromAtlas(sp);
            sp.MakePixelPerfect();
        }

        public static void SetDepths<T>(this GameObject g, int depth) where T : UIWidget
        {
            // Inactive children are included, so every T under g, g itself too, ends up on the
            // same depth.
            T[] allWidgets = g.GetComponentsInChildren<T>(true);
            foreach (T w in allWidgets)
            {
                w.depth = depth;
            }
        }

        /// <summary>
        /// Only the direct children of g are tested. Each child's pivot is projected to screen
        /// space with the HUD camera, and the test point's offset from it is compared with the
        /// widget's local corners. The result is therefore only meaningful where one local unit
        /// equals one screen pixel. Returns null when no child holds the point.
        /// </summary>
        public static UIWidget GetTopWidgetAtScreenPos(GameObject g, Vector3 testPoint)
        {
            // Starting at the lowest int lets the first widget pass the depth test.
            int depth = Int32.MinValue;
            UIWidget widget = null;
            Camera uiCam = CreateHUD.cameraObject.GetComponent<Camera>();

            for (int childCount = g.transform.childCount, i = 0; i < childCount; i++)
            {
                Transform child = g.transform.GetChild(i);
                UIWidget w = child.GetComponent<UIWidget>();

                if (w == null)
                    continue;

                // Only lower depths are skipped, so among equal depths the later child in order
                // wins.
                if (w.depth < depth)
                    continue;

                Vector3 screenLoc = uiCam.WorldToScreenPoint(child.position);
                Vector3 localPoint = testPoint - screenLoc;

                // NGUI's local corners run bottom-left, top-left, top-right, bottom-right, so
                // corner 0 gives the left and bottom edges, corner 2 the right and corner 1 the
                // top.
                if (localPoint.x < w.localCorners[0].x || localPoint.x > w.localCorners[2].x)
                    continue;

                if (localPoint.y < w.localCorners[0].y || localPoint.y > w.localCorners[1].y)
                    continue;

                widget = w;
                depth = w.depth;
            }

            return widget;
        }

        public static void DisableTween(UITweener tw, bool forward)
        {
            // The tween is played in the chosen direction and then turned off at once, so it does
            // not keep running after Play.
            tw.Play(forward);
            tw.enabled = false;
        }

        public static void SetButtonState(this UIImageButton b, bool enabled)
        {
            // The flag is set first; the tint scripts are then found including inactive children,
            // so hidden images match the state when they appear.
            b.isEnabled = enabled;

            // Set the images tint if the button is disabled.
            Custom.NGUI.TintOnButtonDisabled[] tints = b.GetComponentsInChildren<Custom.NGUI.TintOnButtonDisabled>(true);
            foreach (Custom.NGUI.TintOnButtonDisabled tint in tints)
                tint.SetState(enabled);
        }

        public static void SetButtonState(this UIButton b, bool enabled)
        {
            b.isEnabled = enabled;

            // Set the images tint if the button is disabled.
            Custom.NGUI.TintOnButtonDisabled[] tints = b.GetComponentsInChildren<Custom.NGUI.TintOnButtonDisabled>(true);
            foreach (Custom.NGUI.TintOnButtonDisabled tint in tints)
                tint.SetState(enabled);
        }

        public static void TranslateLabel(GameObject parent, string labelName, string translationKey)
        {
            // The second lookup differs only in the last flag. If both fail, the error is logged
            // and the text is left as it was.
            UILabel lbl = ObjectHelper.GetComponentInChild<UILabel>(parent, labelName, false);
            if (lbl == null) lbl = ObjectHelper.GetComponentInChild<UILabel>(parent, labelName, true);
            if (lbl == null) {
                MyDebug.Error("UI","Unable to find label " + labelName);
                return;
            }
            lbl.text = TextManager.Translate(translationKey);
        }

        /// <summary>
        /// Scroll view dragging is sometimes buggy
        /// We can use this function to eliminate problems.
        /// </summary>
        public static void PositionScrollViewToMakeVisuble(UIScrollView sv, UIWidget w)
        {
            // The panel's corners are in panel space. Only the widget's bottom-left (0) and
            // top-left (1) corners are moved into that same space, since only Y is compared.
            Vector3[] svWorldCorners = sv.panel.localCorners;

            Vector3[] wWorldCorners = w.worldCorners;
            // Get all Y of widget relative to the scrollview
            wWorldCorners[0] = sv.panel.cachedTransform.InverseTransformPoint(wWorldCorners[0]);
            wWorldCorners[1] = sv.panel.cachedTransform.InverseTransformPoint(wWorldCorners[1]);


            // If the bottom edge is below the panel, the content moves up by the gap. For example,
            // panel bottom -200 and widget bottom -230 give a move of 30. Otherwise, if the top
            // edge is above the panel, the content moves down. A widget taller than the panel only
            // gets its bottom aligned.
            if (wWorldCorners[0].y < svWorldCorners[0].y)
            {
                // Calc difference and move panel.
                float diff = svWorldCorners[0].y - wWorldCorners[0].y;
                sv.MoveRelative(new Vector3(0, diff, 0));
            }
            else if (wWorldCorners[1].y > svWorldCorners[1].y)
            {
                // Calc difference and move panel.
                float diff = wWorldCorners[1].y - svWorldCorners[1].y;
                sv.MoveRelative(new Vector3(0, -diff, 0));
            }

        }

        /// <summary>
        /// Scroll view dragging is sometimes buggy
        /// We can use this function to eliminate problems.
        /// </summary>
        public static void PositionScrollViewToMakeVisubleHoriz(UIScrollView sv, UIWidget w)
        {
            // Horizontal twin of the method above: only the bottom-left (0) and bottom-right (3)
            // corners are converted, and X is compared against the panel's left and right edges.
            Vector3[] svWorldCorners = sv.panel.localCorners;
            
            Vector3[] wWorldCorners = w.worldCorners;
            // Get all X of widget relative to the scrollview
            wWorldCorners[0] = sv.panel.cachedTransform.InverseTransformPoint(wWorldCorners[0]);
            wWorldCorners[3] = sv.panel.cachedTransform.InverseTransformPoint(wWorldCorners[3]);


            // A left overhang moves the content right by the gap; else a right overhang moves it
            // left. With both, only the left edge is fixed.
            if (wWorldCorners[0].x < svWorldCorners[0].x)
            {
                    // Calc difference and move panel.
                float diff = svWorldCorners[0].x - wWorldCorners[0].x;
                    sv.MoveRelative(new Vector3(diff, 0, 0));
            }
            else if (wWorldCorners[3].x > svWorldCorners[3].x)
            {
                    // Calc difference and move panel.
                float diff = wWorldCorners[3].x - svWorldCorners[3].x;
                sv.MoveRelative(new Vector3(-diff, 0, 0));
            }
        }

        /// <summary>
        /// Recursion stops at any widget: labels are left untouched, and other widgets are snapped
        /// and their children not visited. Plain transforms get their position rounded and are
        /// descended into.
        /// </summary>
        public static void MakePixelPerfectXLabels(Transform t)
        {
            UIWidget widget = t.GetComponent<UIWidget>();

            if (widget != null)
            {
                if (widget is UILabel)
                    return;
                else
                    widget.MakePixelPerfect();
            }
            else
            {
                t.localPosition = NGUITools.Round(t.localPosition);

                for (int i = 0, imax = t.childCount; i < imax; ++i)
                    MakePixelPerfectXLabels(t.GetChild(i));
            }
        }

        /// <summary>
        /// Fills the empty slots after the labels already set with copies of the last one, each
        /// placed one step further on than the spacing of the first two.
        /// </summary>
        public static void FillLabelArray(this UILabel[] labels)
        {
            // Start at the first empty slot. Below 2 (no null at all giving -1, or fewer than two
            // set labels) there is no spacing to copy, so nothing is done.
            int first = Array.IndexOf(labels, null);
            if (first < 2)
                return;
            Vector3 step = labels[1].transform.localPosition - labels[0].transform.localPosition;
            // Every slot from the first null onward is overwritten, even ones already filled. Each
            // copy clones the previous entry one step further on, so labels at y 0 and -20 with
            // two empty slots give copies at -40 and -60.
            for (int i = first; i < labels.Length; i++)
            {
                UILabel prev = labels[i - 1];
                GameObject copy = NGUITools.AddChild(prev.transform.parent.gameObject, prev.gameObject);
                copy.transform.localPosition = prev.transform.localPosition + step;
                labels[i] = copy.GetComponent<UILabel>();
            }
        }

        public static void MakeDragPanel(this GameObject obj, GameObject panelObj)
        {
            // Nothing happens when panelObj has no UIScrollView.
            UIScrollView sv = panelObj.GetComponent<UIScrollView>();
            if (sv != null)
                MakeDragPanel(obj, sv);
        }

        public static void MakeDragPanel(this GameObject obj, UIScrollView sv)
        {
            // An existing UIDragScrollView is reused, so repeated calls do not stack components
            // and only retarget the scroll view.
            UIDragScrollView dragView = obj.GetComponent<UIDragScrollView>();
            if (dragView == null)
            {
                dragView = obj.AddComponent<UIDragScrollView>();
            }

            dragView.scrollView = sv;
        }

        /// <summary>
        /// twoD chooses BoxCollider2D over BoxCollider. An existing collider is reused and
        /// re-enabled, and a widget on go is set to resize it on later size changes. The final call
        /// sizes it to the widget now.
        /// </summary>
        public static void AddCollider(this GameObject go, bool twoD = false)
        {
            if (!twoD)
            {
                BoxCollider col = go.GetComponent<BoxCollider>();
                if (col == null)
                    col = go.AddComponent<BoxCollider>();

                col.enabled = true;

                UIWidget wid = go.GetComponent<UIWidget>();
                if (wid != null)
                    wid.autoResizeBoxCollider = true;

                NGUITools.UpdateWidgetCollider(col, true); //sets correct size
            }
            else
            {
                BoxCollider2D col = go.GetComponent<BoxCollider2D>();
                if (col == null)
                {
                        col = go.AddComponent<BoxCollider2D>();
                }

                col.enabled = true;

                UIWidget wid = go.GetComponent<UIWidget>();
                if (wid != null)
                        wid.autoResizeBoxCollider = true;

                NGUITools.UpdateWidgetCollider(col, true); //sets correct size
            }
        }


        /// <summary>
        /// Not an extension, unlike the UILabel[] overload, and it fills every null slot anywhere
        /// in the array rather than only those after the first gap. The array needs at least two
        /// elements and non-null first and second entries, or the error is logged and nothing is
        /// filled.
        /// </summary>
        public static void FillLabelArray<T>(T[] componentArray) where T : Component
        {
            if (componentArray[0] == null || componentArray[1] == null)
            {
                MyDebug.Error("UI", "First two items of array to duplicate must not be null");
                return;
            }

            Vector3 diff = componentArray[1].transform.localPosition - componentArray[0].transform.localPosition;

            for (int i = 0; i < componentArray.Length; i++)
            {
                if (componentArray[i] == null)
                {

                    // Each position is measured from element 0 rather than the previous entry.
                    // With element 0 at x=0 and element 1 at x=50, an empty slot 4 lands at x=200.
                    // The float cast gives float-times-Vector3 multiplication.
                    Vector3 pos = componentArray[0].transform.localPosition + ((float) i)*diff; 
                    // Every new object is cloned from element 0, so it takes element 0's settings
                    // and parent rather than its neighbour's.
                    GameObject newobj = NGUITools.AddChild(componentArray[0].transform.parent.gameObject,
                        componentArray[0].gameObject);
                    newobj.transform.localPosition = pos;
                    componentArray[i] = newobj.GetComponent<T>();
                }
            }
        }
    }
}
