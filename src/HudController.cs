/*
 * Puts a StaminaHudView on the stamina bar held by GUIManager.instance, reusing one already on it,
 * and keeps a reference so Cleanup can destroy it.
 */
using UnityEngine;

namespace StaminaStatsTalvara;

internal static class HudController
{
    private static StaminaHudView? attachedView;

    internal static void AttachTo(StaminaBar? bar)
    {
        if (bar == null) return;
        var gui = GUIManager.instance;
        // Only the manager's own bar qualifies, whichever of the two Start patches calls first.
        if (gui == null || gui.bar == null || gui.bar != bar) return;

        var view = bar.GetComponent<StaminaHudView>();
        if (view == null) view = bar.gameObject.AddComponent<StaminaHudView>();
        view.Initialize(bar);
        attachedView = view;
    }

    internal static void Cleanup()
    {
        if (attachedView != null)
        {
            UnityEngine.Object.Destroy(attachedView);
            attachedView = null;
        }
    }
}
