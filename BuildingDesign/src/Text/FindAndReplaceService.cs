/*
 * Searches the string and multi-culture string properties of arbitrary data items for a text and
 * replaces matches in them. Find wraps its arguments in a SearchingInput and runs DoFind, which
 * visits every item, every selected property and, for multi-culture values, every selected
 * culture, collecting one matching item per property and culture that contains the text. Replace
 * and ReplaceAll then take such matching items, rewrite the first match of each, and write the new
 * value back through the property. Setting Properties recomputes UsableProperties, the subset
 * whose value type is string or a multi-culture string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Text;

namespace BuildingDesign.Text
{
    public class FindAndReplaceService : NotifyPropertyChangeSimple, IFindAndReplacePropertyService
    {
        private INotifyChangeList<CultureInfo> _cultures = new NotifyChangeList<CultureInfo>();
        private IEnumerable<IProperty> _properties;
        private INotifyChangeList<CultureInfo> _searchCultures = new NotifyChangeList<CultureInfo>();
        private INotifyChangeList<IProperty> _searchProperties = new NotifyChangeList<IProperty>();
        private INotifyChangeList<IProperty> _usableProperties = new NotifyChangeList<IProperty>();

        public INotifyChangeList<CultureInfo> Cultures => _cultures;

        public IEnumerable<IProperty> Properties
        {
            get => _properties;
            // Assigning a different sequence raises the change notification, which in turn
            // rebuilds UsableProperties in DoOnPropertyChanged.
            set => SetValue(nameof(Properties), value != _properties, value, ref _properties);
        }

        public INotifyChangeList<CultureInfo> SearchCultures => _searchCultures;
        /// <summary>
        /// Find reads these lists as they are when it is called; an empty SearchProperties makes
        /// CanSearch reject the search, while an empty SearchCultures leaves multi-culture values
        /// unsearched.
        /// </summary>
        public INotifyChangeList<IProperty> SearchProperties => _searchProperties;
        public INotifyChangeList<IProperty> UsableProperties => _usableProperties;

        public bool CanFind(IList data, string text)
        {
            return !String.IsNullOrEmpty(text) && data != null && data.Count > 0;
        }

        public bool CanReplace(IMatchingItem item, string text, string replacementText)
        {
            // Replacing is refused when the replacement equals the searched text, since the result
            // would be unchanged.
            return item != null && !String.IsNullOrEmpty(text) && text != replacementText;
        }

        public bool CanReplaceAll(IListWithCurrent<IMatchingItem> data, string text, string replacementText)
        {
            return !String.IsNullOrEmpty(text) && data?.Count > 0 && text != replacementText;
        }

        public Task<IListWithCurrent<IMatchingItem>> Find(IList data, string text, CancellationToken cancellationToken)
        {
            // Replace and ReplaceAll build the same options; of them, AddMatching only reads
            // MatchPart and passes its own fixed regex options and flags.
            SearchingOptions searchingOptions = new SearchingOptions(System.Text.RegularExpressions.RegexOptions.None,
                false, false, true);

            var input = new SearchingInput(data, text, searchingOptions, SearchProperties, SearchCultures,
                cancellationToken);

            // The struct carries all arguments in one value so the static DoFind can be handed to
            // ProcessAsync; cancellation is only checked by CanSearch before scanning starts.
            return LorsaRa.Common.Helper.ProcessAsync(input, DoFind, cancellationToken);
        }

        public Task Replace(IMatchingItem item, string text, string replacementText)
        {
            SearchingOptions searchingOptions = new SearchingOptions(System.Text.RegularExpressions.RegexOptions.None,
                false, false, true);

            DoReplace(new ReplacingInput(item, searchingOptions, text, replacementText));
            return Task.CompletedTask;
        }

        public Task ReplaceAll(IListWithCurrent<IMatchingItem> data, string text, string replacementText)
        {
            if (data?.Count > 0)
            {
                SearchingOptions searchingOptions = new SearchingOptions(System.Text.RegularExpressions.RegexOptions.None, false, false, true);
                // Each item is rewritten independently, using only its own first match.
                foreach (IMatchingItem item in data)
                    DoReplace(new ReplacingInput(item, searchingOptions, text, replacementText));
            }

            return Task.CompletedTask;
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null,
            object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            // Notifications are suppressed while UsableProperties is cleared and refilled; a null
            // Properties leaves it empty.
            if (propertyName == nameof(Properties))
                using (UsableProperties.SuppressChangeNotifications())
                {
                    UsableProperties.Clear();
                    IProperty[] filtered = FilterUsableProperties(Properties);
                    if (filtered?.Length > 0)
                        UsableProperties.Add(filtered);
                }
        }

        private static void AddMatching(List<IMatchingItem> target, string fullText, string matchPattern,
            object data, IProperty property, CultureInfo culture, SearchingOptions searchingOptions)
        {
            // Only the MatchPart flag comes from the options; a MatchingItem is recorded only when
            // the text occurs at least once, and it carries all its matches.
            var matching = new TextMatchList(fullText, matchPattern, System.Text.RegularExpressions.RegexOptions.None, false, false, searchingOptions.MatchPart);
            if (matching.Count > 0)
                target.Add(new MatchingItem(data, matching, property, culture));
        }

        private static bool CanSearch(SearchingInput input)
        {
            // Any failed check makes DoFind return null instead of an empty list.
            if (input.Data == null || input.Data.Count == 0)
                return false;
            if (String.IsNullOrEmpty(input.Text))
                return false;
            if (input.SearchProperties == null || input.SearchProperties.Count() == 0)
                return false;
            if (input.CancellationToken.IsCancellationRequested)
                return false;
            return true;
        }

        /// <summary>
        /// Builds a new MultiCulture from an alternating culture, value array without modifying the
        /// source. For cultures en "a" and de "b": changing de to "c" yields [en, "a", de, "c"];
        /// changing fr to "c" appends fr, giving [en, "a", de, "b", fr, "c"].
        /// </summary>
        private static MultiCulture<string> CopyWithChange(IMultiCulture<string> mc, CultureInfo culture, string newValue)
        {
            List<object> items = new List<object>();

            bool addValue = false;
            foreach (CultureInfo ci in mc.Cultures)
            {
                string value = mc[ci];

                if (Equals(ci, culture))
                {
                    addValue = true;
                    value = newValue;
                }

                items.Add(ci);
                items.Add(value);
            }

            // The target culture was not among the existing ones, so it is appended at the end.
            if (!addValue)
            {
                items.Add(culture);
                items.Add(newValue);
            }

            var copy = new MultiCulture<string>(items.ToArray());

            return copy;
        }

        private static IListWithCurrent<IMatchingItem> DoFind(SearchingInput input)
        {
            if (!CanSearch(input))
                return null;

            IList data = input.Data;
            string text = input.Text;
            SearchingOptions options = input.SearchingOptions;
            IProperty[] properties = input.SearchProperties?.ToArray();
            CultureInfo[] cultures = input.SearchCultures?.ToArray();
            CancellationToken token = input.CancellationToken;

            // Per-item results are flattened into one array in data order, then property order,
            // then culture order.
            IMatchingItem[] filtered = data.OfType<object>().SelectMany(i =>
                    DoFind(i, text, options, properties, cultures, token))
                .ToArray();

            if (filtered?.Length > 0)
            {
                // CurrentIndex 0 makes the first match the current one; a search without any match
                // yields null instead of an empty list.
                var filteredData = new NotifyChangeListWithCurrent<IMatchingItem>(filtered, true)
                {
                    CurrentIndex = 0,
                    DontNotifyItemsSubchanges = false
                };
                return filteredData;
            }

            return null;
        }

        private static IMatchingItem[] DoFind(object data, string text, SearchingOptions searchingOptions,
            IProperty[] properties, CultureInfo[] cultures, CancellationToken token)
        {
            if (data == null)
                return null;

            // Capacity estimate is properties times cultures, for example 3 properties and 2
            // cultures reserve 6 entries; with no cultures it is just the property count.
            int c = properties.Length;

            if (cultures != null && cultures.Length > 0)
                c *= cultures.Length;

            var result = new List<IMatchingItem>(c);

            foreach (IProperty property in properties)
                result.AddRange(DoFind(data, text, searchingOptions, property, cultures));

            return result.ToArray();
        }

        private static List<IMatchingItem> DoFind(object data, string text, SearchingOptions searchingOptions,
            IProperty property, CultureInfo[] cultures)
        {
            // One slot for a plain string plus one per culture.
            int c = 1;

            if (cultures != null && cultures.Length > 0)
                c += cultures.Length;

            List<IMatchingItem> result = new List<IMatchingItem>(c);

            object value = property[data];

            if (value != null)
            {
                string fullText = null;

                // Multi-culture values are searched only when cultures were selected; otherwise
                // they yield nothing, because they also fail the string test below.
                if (cultures != null && cultures.Length > 0 && value is IMultiCulture<string> mc)
                {
                    // A value holding only the invariant culture lets every selected culture pass
                    // the check, and mc[culture] is read for each of them.
                    bool invariant = mc.Cultures?.Length == 1 &&
                                     mc.Cultures[0] == CultureInfo.InvariantCulture;

                    foreach (CultureInfo culture in cultures)
                        if (mc.Contains(culture) || invariant)
                        {
                            fullText = mc[culture];

                            AddMatching(result, fullText, text, data, property, culture, searchingOptions);
                        }
                }

                else if (value is string)
                {
                    fullText = (string)value;

                    // Plain strings are recorded with a null culture.
                    AddMatching(result, fullText, text, data, property, null, searchingOptions);
                }
            }

            return result;
        }

        private static void DoReplace(ReplacingInput input)
        {
            IMatchingItem item = input.Item;
            // The property that produced the match is recovered from the item's SearchContext, and
            // its value is read again at replacement time.
            IProperty property = item.SearchContext as IProperty;

            object data = item.Data;
            CultureInfo culture = item.SearchCulture;

            object value = property[data];

            // Only the first match is rewritten; an item without matches is left unchanged. After
            // the new value is written, the match list's FullText is set to the new text.
            TextMatch matchingItem = item?.Matches?.FirstOrDefault();
            if (matchingItem != null)
            {
                object newValue = DoReplace(value, matchingItem, input.SearchingOptions, culture, input.Text,
                    input.ReplacementText, out string newText);
                property[data] = newValue;
                item.Matches.FullText = newText;
            }
        }

        private static object DoReplace(object value, TextMatch matchingItem, SearchingOptions searchingOptions, CultureInfo culture,
            string textToReplace, string replacementText, out string newText)
        {
            if (value is IMultiCulture<string> mc)
            {
                // A multi-culture value needs the culture recorded at find time to pick which
                // translation to edit; the result is a new MultiCulture written back as a whole.
                ValidationHelper.ValidateNonNullArgument(culture, "culture");

                string v = mc[culture];

                newText = ReplaceValue(v, matchingItem, textToReplace, replacementText, searchingOptions);

                return CopyWithChange(mc, culture, newText);
            }

            if (value is string)
            {
                string v = value as string;

                newText = ReplaceValue(v, matchingItem, textToReplace, replacementText, searchingOptions);

                return newText;
            }

            // Types other than string and multi-culture string are rejected.
            throw new NotSupportedException("value of type " + value.GetType().Name + " is not supported for text replacing.");
        }

        private static IProperty[] FilterUsableProperties(IEnumerable<IProperty> properties)
        {
            if (properties == null)
                return null;
            // Keeps properties whose value type is assignable to string or to
            // IMultiCulture<string>, the two value kinds that DoFind and DoReplace handle.
            IEnumerable<IProperty> filtered = properties.Where(p => IsUsablePropertyValueType(p.ValueTypeSafe()));
            if (filtered == null)
                return null;
            return filtered.ToArray();
        }

        private static bool IsUsablePropertyValueType(Type type)
        {
            if (typeof(string).IsAssignableFrom(type))
                return true;
            if (typeof(IMultiCulture<string>).IsAssignableFrom(type))
                return true;
            return false;
        }

        private static string ReplaceValue(string fullText, TextMatch textMatch, string textToReplace, string replacementText, SearchingOptions searchingOptions)
        {
            ValidationHelper.ValidateNonNullArgument(textMatch, nameof(textMatch));

            // Splices the replacement in at the match index, skipping as many characters as
            // textToReplace has. For "abcabc" with a match at index 3, replacing "abc" with "x"
            // gives "abc" + "x" + "" = "abcx".
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(fullText.Substring(0, textMatch.Index));
            stringBuilder.Append(replacementText);
            stringBuilder.Append(fullText.Substring(textMatch.Index + textToReplace.Length));
            return stringBuilder.ToString();
        }

        #region Nested type: SearchingInput

        /// <summary>
        /// Read-only bundle of the find arguments; SearchProperties and SearchCultures hold the
        /// service's live lists, which DoFind copies to arrays before scanning.
        /// </summary>
        private struct SearchingInput
        {
            public SearchingInput(IList data, string text, SearchingOptions searchingOptions,
                IEnumerable<IProperty> searchProperties, IEnumerable<CultureInfo> searchCultures,
                CancellationToken cancellationToken)
            {
                CancellationToken = cancellationToken;
                Data = data;
                SearchingOptions = searchingOptions;
                SearchProperties = searchProperties;
                SearchCultures = searchCultures;
                Text = text;
            }

            public CancellationToken CancellationToken { get; }
            public IList Data { get; }
            public IEnumerable<CultureInfo> SearchCultures { get; }
            public SearchingOptions SearchingOptions { get; }
            public string Text { get; }
            public IEnumerable<IProperty> SearchProperties { get; }
        }

        #endregion

        #region Nested type: ReplacingInput

        /// <summary>
        /// Carries one replacement request into DoReplace; Text is the searched text, and its
        /// length sets how much of the original is cut out.
        /// </summary>
        private struct ReplacingInput
        {
            public ReplacingInput(IMatchingItem item, SearchingOptions searchingOptions, string text,
                string replacementText)
            {
                Item = item;
                ReplacementText = replacementText;
                SearchingOptions = searchingOptions;
                Text = text;
            }

            public IMatchingItem Item { get; }
            public string ReplacementText { get; }
            public SearchingOptions SearchingOptions { get; }
            public string Text { get; }
        }

        #endregion
    }
}
