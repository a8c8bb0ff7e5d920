/*
 * Works out the effective visibility and lock state of UI layers by combining each layer's own
 * flag with those of its ancestors up the resource parent chain, checking as far as the enclosing
 * GMRoomUI.
 */
namespace SolbeTec.Resources;

public static class UILayerLockVis
{
    public static bool GetVisibleState(IUILayerLockVis _ilayer, out bool _hiddenByParent)
    {
        bool visible = _ilayer.visible;
        _hiddenByParent = false;
        // Stops at the first hidden ancestor or after checking a GMRoomUI, and passes over
        // ancestors that are not IUILayerLockVis. For example, a visible layer with a visible
        // parent and a hidden grandparent gives _hiddenByParent true and a false result.
        for (var parent = (_ilayer as ResourceBase)?.parent; parent != null; parent = parent.parent)
        {
            _hiddenByParent = _hiddenByParent || parent is IUILayerLockVis { visible: false };
            if (_hiddenByParent || parent is GMRoomUI)
            {
                break;
            }
        }

        return visible && !_hiddenByParent;
    }

    public static bool IsVisible(IUILayerLockVis _ilayer)
    {
        return _ilayer.visible && GetVisibleState(_ilayer, out _);
    }

    public static bool GetLockedState(IUILayerLockVis _ilayer, out bool _lockedByParent)
    {
        bool locked = _ilayer.locked;
        _lockedByParent = false;
        // Works like the visibility walk, and returns true when either the layer or any checked
        // ancestor is locked.
        for (var parent = (_ilayer as ResourceBase)?.parent; parent != null; parent = parent.parent)
        {
            _lockedByParent = _lockedByParent || parent is IUILayerLockVis { locked: true };
            if (_lockedByParent || parent is GMRoomUI)
            {
                break;
            }
        }

        return locked || _lockedByParent;
    }

    public static bool IsLocked(IUILayerLockVis _ilayer)
    {
        return _ilayer.locked || GetLockedState(_ilayer, out var _);
    }
}
