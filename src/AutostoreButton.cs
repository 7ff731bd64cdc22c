/*
 * Adds a toggle button to the open chest window by cloning the game's stack-all button, and keeps
 * its label in step with that chest's autostore state. Refresh is the entry point: it hides the
 * button when the plugin is off, no container is open or the container is gone, and otherwise
 * builds the clone once through EnsureCreated and rewrites the label. One cached clone serves
 * every chest window. A click goes through OnClick, which looks up whichever container is open at
 * that moment and passes it to DesignationInput.Designate.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ValheimAutostore
{
    internal static class AutostoreButton
    {
        /// <summary>
        /// The clone moves down by this many model heights, so a 40-unit-tall model puts the clone
        /// 42 units lower, leaving a small gap between the two buttons.
        /// </summary>
        private const float GapFactor = 1.05f;
        /// <summary>
        /// The clone's width as a share of the model's width, so a 100-wide model gives a 62-wide
        /// clone.
        /// </summary>
        private const float WidthFactor = 0.62f;

        /// <summary>
        /// Cached across windows. Unity's overloaded bool test reads a destroyed button as false,
        /// so EnsureCreated builds a new clone if this one has been destroyed.
        /// </summary>
        private static Button _button;
        private static TMP_Text _label;

        /// <summary>
        /// Every early exit hides the button, so a button left over from an earlier chest never
        /// stays visible when the current window doesn't qualify.
        /// </summary>
        internal static void Refresh(InventoryGui gui)
        {
            try
            {
                if (!gui || !Plugin.Enabled.Value)
                {
                    Hide();
                    return;
                }

                if (!gui.IsContainerOpen())
                {
                    Hide();
                    return;
                }

                Container container = gui.m_currentContainer;
                if (!container)
                {
                    Hide();
                    return;
                }

                // When no clone can be built, there is nothing to show or hide, so the method just
                // returns.
                if (!EnsureCreated(gui))
                {
                    return;
                }

                _button.gameObject.SetActive(true);
                if (_label)
                {
                    // Shows the number of reference slots when the chest is set up, for example
                    // "AStr:2" for two slots, and "AStr:OFF" otherwise.
                    _label.text = AutostoreState.IsEnabled(container)
                        ? "AStr:" + ReferenceSlots.CountFor(container)
                        : "AStr:OFF";
                }
            }
            catch (System.Exception e)
            {
                // Any exception is logged and the button is hidden, so a half-updated button does
                // not stay on screen.
                Plugin.Log.LogError("AutostoreButton threw: " + e);
                Hide();
            }
        }

        private static bool EnsureCreated(InventoryGui gui)
        {
            if (_button)
            {
                return true;
            }

            // The stack-all button is the template: the clone copies its look and sits under the
            // same parent. Without it, or without a parent, nothing is built.
            Button model = gui.m_stackAllButton;
            if (!model || !model.transform.parent)
            {
                return false;
            }

            GameObject cloneObject = Object.Instantiate(model.gameObject, model.transform.parent);
            cloneObject.name = "AutostoreToggle";

            _button = cloneObject.GetComponent<Button>();
            // A clone without a Button component is destroyed right away so no stray object stays
            // in the window.
            if (!_button)
            {
                Object.Destroy(cloneObject);
                return false;
            }

            _label = cloneObject.GetComponentInChildren<TMP_Text>();

            PlaceRelativeTo(model, cloneObject);

            // Replacing the event drops the listeners copied from the stack-all button, so a click
            // only runs OnClick and doesn't also stack items.
            _button.onClick = new Button.ButtonClickedEvent();
            _button.onClick.AddListener(OnClick);

            Plugin.Log.LogInfo("Autostore button added to the chest window.");
            return true;
        }

        private static void PlaceRelativeTo(Button model, GameObject clone)
        {
            RectTransform modelRect = model.transform as RectTransform;
            RectTransform cloneRect = clone.transform as RectTransform;
            // If either transform is not a RectTransform, the clone keeps the position Instantiate
            // gave it.
            if (modelRect == null || cloneRect == null)
            {
                return;
            }

            cloneRect.anchorMin = modelRect.anchorMin;
            cloneRect.anchorMax = modelRect.anchorMax;
            cloneRect.pivot = modelRect.pivot;
            cloneRect.localScale = modelRect.localScale;

            float width = modelRect.sizeDelta.x * WidthFactor;
            cloneRect.sizeDelta = new Vector2(width, modelRect.sizeDelta.y);

            // Shifts the narrower clone so its left edge lines up with the model's. With pivot x
            // 0.5, width 100 and clone width 62, the shift is -0.5 * 38 = -19.
            float spilledLeft = -modelRect.pivot.x * (modelRect.sizeDelta.x - width);
            cloneRect.anchoredPosition = modelRect.anchoredPosition
                + new Vector2(spilledLeft, -modelRect.sizeDelta.y * GapFactor);
        }

        /// <summary>
        /// The open container is read again at click time rather than captured when the button is
        /// built, because the same button is reused for every chest.
        /// </summary>
        private static void OnClick()
        {
            try
            {
                InventoryGui gui = InventoryGui.m_instance;
                if (!gui || !gui.IsContainerOpen())
                {
                    return;
                }

                Container container = gui.m_currentContainer;
                if (!container)
                {
                    return;
                }

                DesignationInput.Designate(container);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Autostore button click: " + e);
            }
        }

        private static void Hide()
        {
            if (_button)
            {
                _button.gameObject.SetActive(false);
            }
        }
    }
}
