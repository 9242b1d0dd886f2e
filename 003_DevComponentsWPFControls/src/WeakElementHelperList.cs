/*
 * Keeps at most one helper per element through weak references, so the list itself never keeps a
 * helper alive. AddHelper refuses a second helper for an element already present. Each lookup also
 * prunes entries whose helper has been collected.
 */
using System;
using System.Collections.Generic;

namespace DevComponents.WPF.Controls
    {
    internal class WeakElementHelperList<T>
        {
        public void AddHelper(IWeakElementHelper<T> helper)
            {
            if (FindHelper(helper.Element) != null)
                throw new InvalidOperationException("Helper for element already exists in the helpers collection.");

            if (_Helpers == null)
                _Helpers = new List<WeakReference>();

            _Helpers.Add(new WeakReference(helper));
            }

        public IWeakElementHelper<T> FindHelper(T element)
            {
            if (_Helpers == null || element == null)
                return null;

            // Walking backward lets RemoveAt drop entries without skipping the next one.
            for (int i = _Helpers.Count - 1; i >= 0; i--)
                {
                WeakReference reference = _Helpers[i];
                if (reference.IsAlive)
                    {
                    var helper = reference.Target as IWeakElementHelper<T>;
                    if (helper != null)
                        {
                        if (!helper.Element.Equals(element))
                            continue;

                        return helper;
                        }
                    }

                // Only entries without a live helper reach this line; live entries that do not
                // match continue past it.
                _Helpers.RemoveAt(i);
                }

            return null;
            }

        private List<WeakReference> _Helpers;
        }
    }
