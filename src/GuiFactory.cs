/*
 * Builds container-screen UI by cloning parts of InventoryGui: the split dialog, the take-all
 * button and the crafting recipe list. CreateMrgDialog turns a clone of the split dialog into a
 * three-button dialog with a text area, a selector button and a list that the button toggles.
 * CreateButton and InitJoyKey do the per-button work, and FillResList fills a list parent with
 * clickable rows. Every method reads InventoryGui.instance or the scene hierarchy, so all of them
 * need the in-game GUI to exist already.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SmartContainers
{
    public static class GuiFactory
    {

        /// <summary>
        /// Clones root/SplitDialog beside the original and strips its icon, slider, text and amount
        /// children, leaving the cancel and ok buttons; ok is cloned again to make a third. The new
        /// root comes back through dialogObj, and onFirst, onSecond and onThird are wired to
        /// cancel, ok and the clone, in that order.
        /// </summary>
        public static void CreateMrgDialog(out GameObject dialogObj, string dlgUid, string label1, string label2, string label3, UnityAction onFirst, UnityAction onSecond, UnityAction onThird)
        {
            var split = InventoryGui.instance.gameObject.transform.Find("root/SplitDialog");
            var dlgTransform = UnityEngine.GameObject.Instantiate(split, split.parent);
            dlgTransform.name = dlgUid;
            var winWrap = dlgTransform.Find("win_bkg");
            ((RectTransform) winWrap).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 500f);
            dialogObj = dlgTransform.gameObject;
            UnityEngine.GameObject.Destroy(winWrap.Find("Icon_bkg").gameObject);
            UnityEngine.GameObject.Destroy(winWrap.Find("Slider").gameObject);
            UnityEngine.GameObject.Destroy(winWrap.Find("Text").gameObject);
            UnityEngine.GameObject.Destroy(winWrap.Find("amount").gameObject);
            // UIGamePad is added here because InitJoyKey fetches it with GetComponent and would
            // get null without it.
            winWrap.Find("Button_cancel").gameObject.AddComponent(typeof (UIGamePad));
            winWrap.Find("Button_ok").gameObject.AddComponent(typeof (UIGamePad));
            var btn1 = (RectTransform) winWrap.Find("Button_cancel");
            var btn2 = (RectTransform) winWrap.Find("Button_ok");
            // btn3 is cloned after the UIGamePad was added, so it carries one too, but InitJoyKey
            // never assigns it a key.
            var btn3 = UnityEngine.GameObject.Instantiate(btn2, winWrap.transform);
            btn3.name = "Button_3";
            btn1.Find("Text").GetComponent<Text>().text = label1;
            btn2.Find("Text").GetComponent<Text>().text = label2;
            btn3.Find("Text").GetComponent<Text>().text = label3;
            // Setting a pivot keeps anchoredPosition and moves the rect instead, so these offsets
            // spread the buttons: cancel shifts left by 0.5 of its width and the clone shifts
            // right by 0.48.
            btn1.pivot += new Vector2(.5f, .7f);
            btn2.pivot += new Vector2(.57f, .7f);
            btn3.pivot += new Vector2(-.48f, .7f);
            btn1.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 40f);
            btn2.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 40f);
            btn3.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 40f);
            InitJoyKey(btn1, "JoyTabLeft", "(LB)");
            InitJoyKey(btn2, "JoyTabRight", "(RB)");
            // The text area is cloned from the inventory texts frame, then takes the original
            // dialog's bkg position, scale and size before it is resized to 515 by 190.
            var bkg = UnityEngine.GameObject.Instantiate(InventoryGui.instance.gameObject.transform.Find("root/Texts/Texts_frame/TextArea"), winWrap);
            bkg.name = "TextArea";
            bkg.gameObject.SetActive(true);
            bkg.GetComponent<Image>().color = new Color(0, 0, 0, 0.4f);
            var textAreaRect = (RectTransform) bkg;
            textAreaRect.position = split.Find("win_bkg/bkg").transform.position;
            textAreaRect.localScale = split.Find("win_bkg/bkg").transform.localScale;
            textAreaRect.sizeDelta = ((RectTransform) split.Find("win_bkg/bkg").transform).sizeDelta;
            textAreaRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 190f);
            textAreaRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 515f);
            textAreaRect.pivot = new Vector2(.51f, .33f);
            var name = bkg.Find("ScrollArea/Content/Name").GetComponent<Text>();
            name.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 515f);
            var description = bkg.Find("ScrollArea/Content/Description").GetComponent<Text>();
            description.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 515f);
            name.fontSize = 18;
            name.color = new Color(0.79f, 0.75f, 0.28f);
            description.fontSize = 18;
            description.color = new Color(0.8f, 0.8f, 0.8f);
            // The parent is looked up by the name TextArea, which the clone was given a few lines
            // above.
            var selectorBtn = CreateButton("Selector", "--select--", winWrap.Find("TextArea"), new Vector2(380f, 24f), new Vector2(-0.23f, 11.4f));
            var dlg = UnityEngine.GameObject.Instantiate(Find("RecipeList"), winWrap);
            dlg.name = "SelectorDlg";
            ((RectTransform) dlg.transform).pivot = new Vector2(-.55f, 1.7f);
            // Destroy is deferred to the end of the frame, so childCount stays the same during the
            // loop and every leftover recipe row is removed.
            var list = dlg.transform.Find("Recipes/ListRoot");
            for (var i = 0; i < list.childCount; i++)
            {
                UnityEngine.GameObject.Destroy(list.GetChild(i).gameObject);
            }
            ((RectTransform) dlg.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 150f);
            // The listener looks up SelectorDlg by name when clicked and flips its active state,
            // so each click opens or closes the list.
            selectorBtn.GetComponent<Button>().onClick.AddListener(() =>
            {
                var o = winWrap.Find("SelectorDlg").gameObject;
                o.SetActive(!o.activeSelf);
            });
            // The label reuses the take-all button's Text so its font matches, and it is placed
            // inside the text area.
            var txt = (RectTransform) UnityEngine.GameObject.Instantiate(InventoryGui.instance.m_takeAllButton.transform.Find("Text"), winWrap.Find("TextArea"));
            txt.pivot = new Vector2(-.05f, -.13f);
            txt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 24f);
            txt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 150f);
            txt.GetComponent<Text>().text = "Target group:";
            ((RectTransform) winWrap.transform).pivot = new Vector2(-.7f, 1f);
            btn1.GetComponent<Button>().onClick.AddListener(onFirst);
            btn2.GetComponent<Button>().onClick.AddListener(onSecond);
            btn3.GetComponent<Button>().onClick.AddListener(onThird);
        }

        /// <summary>
        /// The button goes under the take-all button's parent, so it sits in the same container
        /// panel.
        /// </summary>
        public static Transform AddContainerGuiButton(string btnObjName, string text, Vector2 size, Vector2 pos)
        {
            return CreateButton(btnObjName, text, InventoryGui.instance.m_takeAllButton.transform.parent, size, pos);
        }

        /// <summary>
        /// Clones the take-all button and sizes both the button and its Text child to size, with
        /// best fit so the label shrinks to fit. pos sets the pivot, not a position. For example,
        /// size 380 by 24 with pos (-0.23, 11.4) puts the left edge 0.23 × 380 ≈ 87 units right of
        /// the anchored point and the bottom 11.4 × 24 ≈ 274 units below it.
        /// </summary>
        public static Transform CreateButton(string btnObjName, string text, Transform parent, Vector2 size, Vector2 pos)
        {
            var clone = UnityEngine.GameObject.Instantiate(InventoryGui.instance.m_takeAllButton.transform, parent);
            clone.name = btnObjName;
            var button = (RectTransform) clone.transform;
            button.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
            button.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
            var labelTransform = (RectTransform) button.transform.Find("Text");
            labelTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
            labelTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
            var label = labelTransform.GetComponent<Text>();
            label.text = text;
            label.resizeTextForBestFit = true;
            button.pivot = pos;
            return button;
        }

        /// <summary>
        /// Needs a UIGamePad on btnComponent. It clones the button's Text as a hint, replaces any
        /// existing m_hint object with that clone, and stores joyKeyCode as m_zinputKey.
        /// </summary>
        public static void InitJoyKey(Transform btnComponent, string joyKeyCode, string tooltip)
        {
            var uiGamepadButton = btnComponent.GetComponent<UIGamePad>();
            var hintTransform = UnityEngine.GameObject.Instantiate(btnComponent.transform.Find("Text"), uiGamepadButton.transform);
            hintTransform.GetComponent<Text>().text = tooltip;
            hintTransform.GetComponent<Text>().color = new Color(0.8f, 0.8f, 0.8f);
            // position is in world space, so the hint is raised 13 world units above the label.
            hintTransform.transform.position += Vector3.up * 13;
            if (uiGamepadButton.m_hint != null)
            {
                UnityEngine.GameObject.Destroy(uiGamepadButton.m_hint);
            }
            uiGamepadButton.m_hint = hintTransform.gameObject;
            uiGamepadButton.m_zinputKey = joyKeyCode;
        }

        /// <summary>
        /// Clears the rows recorded in rowObjects, so callers must pass the same collection on
        /// every refill. Rows are 20 units apart. For example, 3 names place rows at y 0, -20 and
        /// -40 and give the parent a height of at least 60.
        /// </summary>
        public static void FillResList(RectTransform parent, ICollection<string> names, ICollection<UnityEngine.Object> rowObjects, Action<string> cb)
        {
            foreach (var rowObject in rowObjects)
            {
                UnityEngine.GameObject.Destroy(rowObject);
            }
            rowObjects.Clear();
            var rowCount = 0.0f;
            // Each row is cloned from the crafting panel's RecipeElement template; dropping the
            // icon, durability and quality children leaves only the button and text.
            var original = Find("RecipeList/Recipes/RecipeElement");
            foreach (var groupName in names)
            {
                var gameObject = UnityEngine.GameObject.Instantiate(original, parent.transform);
                UnityEngine.GameObject.Destroy(gameObject.transform.Find("icon").gameObject);
                UnityEngine.GameObject.Destroy(gameObject.transform.Find("Durability").gameObject);
                UnityEngine.GameObject.Destroy(gameObject.transform.Find("QualityLevel").gameObject);
                gameObject.SetActive(true);
                // groupName is a foreach variable, so each closure captures its own copy and each
                // row passes its own name to cb.
                gameObject.GetComponentInChildren<Button>().onClick.AddListener(
                    delegate { cb.Invoke(groupName); }
                    
                );
                (gameObject.transform as RectTransform).anchoredPosition = new Vector2(0.0f, rowCount * -20f);
                gameObject.GetComponentInChildren<Text>().text = groupName;
                rowObjects.Add(gameObject);
                ++rowCount;
            }

            // Mathf.Max only lets the parent grow; with no names the parent keeps its current
            // height.
            parent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(parent.rect.height, rowCount * 20f));
        }

        /// <summary>
        /// Tries the full scene path first. If that is missing, it logs a warning, finds
        /// IngameGui(Clone) anywhere in the scene and walks the relative path. If either fallback
        /// lookup returns null, the fallback throws NullReferenceException.
        /// </summary>
        private static GameObject Find(string name)
        {
            var gameObject = GameObject.Find("_GameMain/LoadingGUI/PixelFix/IngameGui(Clone)/Inventory_screen/root/Crafting/" + name);
            if (gameObject == null) {
                Mod.log.LogWarning("Failed to locate '" + name + "' GameObject - fallback to IngameGui(Clone) lookup..");
                gameObject = GameObject.Find("IngameGui(Clone)").transform.Find("Inventory_screen/root/Crafting/" + name).gameObject;
            }
            return gameObject;
        }

    }
}
