/*
 * Finds, by reflection, a live game component whose type name or nearby GameObject names contain
 * "king" as a separate word, and reads its current and maximum health. It reads them through
 * whichever property, field or parameterless method matches a list of candidate names. TryRead is
 * the entry point: it drops a source that was destroyed or disabled, searches again at most every
 * two seconds while none is held, and clears the cached source whenever a read fails or gives an
 * unusable value. Locate only keeps a component whose two members already return finite numbers
 * with a positive maximum, and the source and both members are always set or cleared together.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace StonewardsPartyHUD
{
    internal sealed class KingHealthReader
    {
        private static readonly BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Names are tried in array order, and the first one found anywhere in the type hierarchy
        /// wins, so earlier entries take priority.
        /// </summary>
        private static readonly string[] CurrentNames = { "NetworkcurrentHealth", "CurrentHealth", "currentHealth", "GetCurrentHealth", "Health", "health", "HP" };
        private static readonly string[] MaximumNames = { "NetworkcurrentMaxHealth", "CurrentMaxHealth", "GetCurrentMaxHealth", "MaxHealth", "maxHealth", "GetMaxHealth", "MaximumHealth", "maxHP", "MaxHP" };
        private MonoBehaviour _source;
        private MemberInfo _currentMember;
        private MemberInfo _maximumMember;
        /// <summary>
        /// Unscaled time before which no new search may start, so the scan over every MonoBehaviour
        /// in the scene runs at most every two seconds rather than each frame.
        /// </summary>
        private float _nextLookup;

        /// <summary>
        /// The member names need no null check here because they are only non-null together with
        /// _source.
        /// </summary>
        public string SourceDescription => _source == null
            ? "unavailable"
            : _source.GetType().Name + "." + _currentMember.Name + " / " + _maximumMember.Name;

        public bool TryRead(out float current, out float maximum)
        {
            current = 0f;
            maximum = 0f;
            // Unity's overloaded == makes a destroyed component compare equal to null, so this
            // also drops a source whose object was destroyed.
            if (_source == null || !_source.isActiveAndEnabled || !_source.gameObject.activeInHierarchy)
            {
                Clear();
            }

            if (_source == null && Time.unscaledTime >= _nextLookup)
            {
                _nextLookup = Time.unscaledTime + 2f;
                Locate();
            }

            if (_source == null) return false;

            try
            {
                // An exception from a getter, method or conversion is swallowed and falls through
                // to Clear, which starts a new search once the delay has passed.
                if (TryReadNumber(_source, _currentMember, out current) &&
                    TryReadNumber(_source, _maximumMember, out maximum) &&
                    IsFinite(current) && IsFinite(maximum) && maximum > 0f)
                {
                    // For example, current 120 with maximum 100 reports 100, and current -5
                    // reports 0.
                    current = Mathf.Clamp(current, 0f, maximum);
                    return true;
                }
            }
            catch
            {
            }

            Clear();
            return false;
        }

        private void Locate()
        {
            var components = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            foreach (var component in components)
            {
                if (component == null || !component.isActiveAndEnabled || !component.gameObject.activeInHierarchy) continue;
                // Skips engine and other library types by keeping only types defined in the same
                // assembly as GameManager.
                if (component.GetType().Assembly != typeof(GameManager).Assembly) continue;
                if (!IsKingRelated(component)) continue;

                try
                {
                    Type type = component.GetType();
                    var currentMember = FindNumberMember(type, CurrentNames);
                    var maximumMember = FindNumberMember(type, MaximumNames);
                    if (currentMember == null || maximumMember == null) continue;
                    if (!TryReadNumber(component, currentMember, out float current) ||
                        !TryReadNumber(component, maximumMember, out float maximum) ||
                        !IsFinite(current) || !IsFinite(maximum) || maximum <= 0f)
                    {
                        continue;
                    }

                    _source = component;
                    _currentMember = currentMember;
                    _maximumMember = maximumMember;
                    return;
                }
                catch
                {
                }
            }
        }

        private static bool IsKingRelated(MonoBehaviour component)
        {
            if (HasKingToken(component.GetType().Name)) return true;
            Transform tr = component.transform;
            // Checks the component's own GameObject and up to four ancestors, five names at most.
            for (int depth = 0; tr != null && depth < 5; depth++, tr = tr.parent)
                if (HasKingToken(tr.name)) return true;
            return false;
        }

        private static bool HasKingToken(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;

            for (int searchFrom = 0; searchFrom < name.Length;)
            {
                int index = name.IndexOf("king", searchFrom, StringComparison.OrdinalIgnoreCase);
                if (index < 0) return false;

                int after = index + 4;
                // A match counts on the left if it starts the name, follows a non-letter, or
                // starts a camel-case word, so "TheKing" passes and "Walking" fails. On the right,
                // "KingHealth" passes but "Kingdom" fails.
                bool leftOk = index == 0 ||
                              !char.IsLetter(name[index - 1]) ||
                              (char.IsUpper(name[index]) && char.IsLower(name[index - 1]));
                bool rightOk = after == name.Length ||
                               !char.IsLetter(name[after]) ||
                               char.IsUpper(name[after]);

                if (leftOk && rightOk) return true;
                // Resumes after a rejected match, so "kingdomKing" fails at index 0 but matches at
                // index 7.
                searchFrom = after;
            }

            return false;
        }

        private static MemberInfo FindNumberMember(Type type, string[] names)
        {
            foreach (string name in names)
            {
                // Each name is tried through the whole base chain before the next name.
                // DeclaredOnly lets private members of base classes be found, checking property,
                // then field, then method at each level.
                for (Type search = type; search != null; search = search.BaseType)
                {
                    var declaredFlags = MemberFlags | BindingFlags.DeclaredOnly;
                    var property = search.GetProperty(name, declaredFlags);
                    // Indexers are skipped because they cannot be read without arguments.
                    if (property != null && property.GetIndexParameters().Length == 0) return property;
                    var field = search.GetField(name, declaredFlags);
                    if (field != null) return field;
                    var method = search.GetMethod(name, declaredFlags, null, Type.EmptyTypes, null);
                    if (method != null && method.ReturnType != typeof(void)) return method;
                }
            }
            return null;
        }

        private static bool TryReadNumber(object source, MemberInfo member, out float value)
        {
            value = 0f;
            object raw;
            if (member is PropertyInfo property)
            {
                raw = property.GetValue(source, null);
            }
            else if (member is FieldInfo field)
            {
                raw = field.GetValue(source);
            }
            else if (member is MethodInfo method)
            {
                raw = method.Invoke(source, null);
            }
            else
            {
                return false;
            }

            // Convert.ToSingle can throw on a string that is not a number, and TryRead and Locate
            // catch that.
            if (raw == null || !(raw is IConvertible)) return false;
            value = Convert.ToSingle(raw, CultureInfo.InvariantCulture);
            return true;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private void Clear()
        {
            _source = null;
            _currentMember = null;
            _maximumMember = null;
        }
    }
}
