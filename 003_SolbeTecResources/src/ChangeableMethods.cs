using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GMSCLibrary;
using SolbeTec.Events;

namespace SolbeTec.Resources
{
    public static class Changeable
    {
        public static readonly String Wildcard = "*";

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T GetValue<T>(T _value) =>
            _value;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool SetValueAndAlwaysThrowChangeIn<T>(T _value, ref T _toSet, IChangeable _object, [System.Runtime.CompilerServices.CallerMemberName] string _property = null, bool _setDirty = true)
        {
            // We have to check for the converting and loading project flags, to prevent the Change flooding
            // that we see when those sequences are executing. You should definitely not remove this check.
            if (ProjectInfo.IsLoading || ProjectInfo.Converting || _object.EventsSuppressed)
            {
                _toSet = _value;
                return false;
            }

            // We store the old value so we can check if it is changed, and we set the value before we call ThrowChange so the event can get the value.
            if (_toSet is IChangeable oldChange)
            {
                oldChange.Owner = null;
            }

            _object.StoreUndoCommand(PropertyUndoCommand<T>.Create(_toSet, _value, _object, _property));
            bool isChanged = _toSet != null ? !_toSet.Equals(_value) : _value != null;
            _toSet = _value;

            if (_toSet is IChangeable change)
            {
                change.Owner = _object;
            }

            _object.Throw_Change(_property, _object, _setDirty);
            return isChanged;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool SetValueAndThrowChangeIn<T>(T _value, ref T _toSet, IChangeable _object, [System.Runtime.CompilerServices.CallerMemberName] string _property = null, bool _setDirty = true)
        {
            // We have to check for the converting and loading project flags, to prevent the Change flooding
            // that we see when those sequences are executing. You should definitely not remove this check.
            if (ProjectInfo.IsLoading || ProjectInfo.Converting || _object.EventsSuppressed)
            {
                _toSet = _value;
                return false;
            }

            // We check if this has actually changed before we throw off our event.
            if (_toSet != null || _value == null)
            {
                if (_toSet == null || _toSet.Equals(_value))
                {
                    return false;
                }
            }

            // We store the old value so we can check if it is changed, and we set the value before we call ThrowChange so the event can get the value.
            if (_toSet is IChangeable oldChange)
            {
                oldChange.Owner = null;
            }

            _object.StoreUndoCommand(PropertyUndoCommand<T>.Create(_toSet, _value, _object, _property));
            _toSet = _value;

            if (_toSet is IChangeable change)
            {
                change.Owner = _object;
            }

            _object.Throw_Change(_property, _object, _setDirty);
            return true;
        }

        /// <summary>
        /// Unlike the setters above, nothing is assigned while loading or converting, so _old keeps
        /// its previous value.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetResource<T>(ref T _old, T _new, ChangedEventCallback _callback, string _watchedProp = null)
            where T : ResourceBase
        {
            // Do nothing while converting or loading a project, or if the value hasn't changed
            if (!ProjectInfo.Converting && !ProjectInfo.IsLoading && _old != _new)
            {
                // Check for old.
                if (_old != null)
                {
                    _old.StopWatchingForChange(_callback, _watchedProp);
                }

                // Check for new.
                if (_new != null)
                {
                    _new.StartWatchingForChange(_callback, _watchedProp);
                }

                // Set new value.
                _old = _new;
            }
        }

        /// <summary>
        /// The wildcard is always used, so the callback hears every property change on the
        /// resource.
        /// </summary>
        public static void WatchResource(ResourceBase oldRes, ResourceBase newRes, ChangedEventCallback _onChanged, DeleteEventCallback _onDeleted)
        {
            // Remove event listeners from old resource
            if (oldRes != newRes)
            {
                if (oldRes != null)
                {
                    oldRes.StopWatchingForChange(_onChanged);
                    oldRes.OnDeleted -= _onDeleted;
                }

                // Add event listeners to new resource
                if (newRes != null)
                {
                    newRes.StartWatchingForChange(_onChanged);
                    newRes.OnDeleted += _onDeleted;
                }
            }
        }

        public static void ThrowChangeIn(Dictionary<string, List<ChangedEventCallback>> _events, [System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null)
        {
            // A null property notifies no one, including wildcard watchers.
            if (_property == null)
            {
                return;
            }

            // Invoke the actions associated with this event.
            // Also include all wildcard events, represented by *
            if (_events.TryGetValue(_property, out var propEvents))
            {
                // Iterates a snapshot so that callbacks may start or stop watching without
                // breaking the loop.
                foreach (var method in propEvents.ToList())
                {
                    method(_object, _property);
                }
            }

            // If we are watching the wildcard, throw that too.
            if (Wildcard != _property &&
                _events.TryGetValue(Wildcard, out var wildcardEvents))
            {
                foreach (var method in wildcardEvents.ToList())
                {
                    method(_object, _property);
                }
            }
        }


        public static void StartWatchingForChangeIn(Dictionary<string, List<ChangedEventCallback>> _events, ChangedEventCallback _callback, string _property = null)
        {
            // Empty or whitespace names register against the wildcard.
            if (String.IsNullOrWhiteSpace(_property))
            {
                _property = Wildcard;
            }

            if (!_events.TryGetValue(_property, out var propEvents))
            {
                propEvents = new List<ChangedEventCallback>();
            }

            /* GML Has a lot of persistent callbacks that we aren't replacing to resolve contains error.
             * Instead, we are just going to make this try to add every time to resolve issues while loading projects
             */
            if (ProjectInfo.IsLoading)
            {
                // While loading, a callback can be registered more than once. It is then invoked
                // once per registration, and each Stop call removes only one copy.
                propEvents.Add(_callback);
            }
            else if (!propEvents.Contains(_callback))
            {
                propEvents.Add(_callback);
            }
            _events[_property] = propEvents;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void StopWatchingForChangeIn(Dictionary<string, List<ChangedEventCallback>> _events, ChangedEventCallback _callback, string _property = null)
        {
            if (String.IsNullOrWhiteSpace(_property))
            {
                _property = Wildcard;
            }

            // Emptied lists remain in the dictionary.
            if (_events.TryGetValue(_property, out var propEvents))
            {
                propEvents.Remove(_callback);
                _events[_property] = propEvents;
            }
        }
    }

    public static class ResourceFileSystemChecker
    {
        /// <summary>
        /// Lazy: nothing is checked until the result is enumerated. The paths are listed once when
        /// enumeration starts.
        /// </summary>
        public static IEnumerable<string> GetDefaultFileSystemStatusReport(this ResourceBase resource)
        {
            var paths = resource.GetAllFilePaths().ToList();
            foreach (var path in paths)
            {
                // Ghost resources are not expected to have a .yy file on disk.
                if (path.EndsWith(".yy") && resource.IsGhost())
                {
                    continue;
                }

                if (!resource.ResFS_CheckFileExists(path))
                {
                    yield return $"File missing for {resource.GetType().Name} {resource.name} in {resource.project.name}: {resource.GetDirectory()}/{path}";
                }
            }
        }
    }
}
