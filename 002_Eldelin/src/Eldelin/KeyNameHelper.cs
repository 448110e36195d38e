/*
 * Folds text into comparison keys. The static constructor builds a table that maps each char below
 * 1536 to an ASCII letter, to a two-letter expansion, or to itself, and LookupKeyChar reads that
 * table for every char a key builder emits. DefaultFilterKey, NormalizedSearchKey and
 * ExpandedSearchKey build keys for filtering and searching. DefaultMergeKey and
 * DefaultWorkMergeKey drop all punctuation and whitespace to match equal names. DefaultSortKey
 * moves punctuation and a leading "the" to the end. The tables are written only in the static
 * constructor, and the ref overloads cache a computed key in a variable the caller holds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Eldelin
{
    public static class KeyNameHelper
    {
        /// <summary>
        /// Indexed by char code. A value of 0 means the char yields nothing, 0xFFFF means the text
        /// is stored in __secondtable, and any other value is the single replacement char.
        /// </summary>
        private static char[] __table;
        /// <summary>
        /// Two-char expansions keyed by char code, for example 223 ('ß') to "ss" and 198 ('Æ') to
        /// "ae".
        /// </summary>
        private static Dictionary<int, string> __secondtable;

        /// <summary>
        /// Chars at or past the table length come back unchanged as a one-char string.
        /// </summary>
        public static string LookupKeyChar(char c)
        {
            var t = __table;
            var st = __secondtable;

            if (c >= t.Length)
            {
                return c.ToString();
            }

            var val = t[c];
            switch (val)
            {
                // Only char 0 has this entry, because every other code below 128 maps to itself or
                // to a space.
                case (char)0:
                    return "";
                // Marks a two-char expansion; if no entry is found, the result is an empty string.
                case (char)0xFFFF:
                    string retval;
                    if (st.TryGetValue(c, out retval))
                    {
                        return retval;
                    }
                    else
                    {
                        return "";
                    }
                default:
                    return val.ToString();
            }
        }

        public static void AppendKeyChar(char c, StringBuilder sb)
        {
            sb.Append(LookupKeyChar(c));
        }

        static KeyNameHelper()
        {
            // sizeof(char) is 2, so the table covers codes 0 to 1535.
            __table = new char[sizeof(char) * 256 * 3];
            __secondtable = new Dictionary<int, string>();

            for (int i = 0; i < __table.Length; ++i)
            {
                // Collects the replacement for code i. The branches are tried in order, and only
                // the first matching branch appends.
                var sb = new StringBuilder(2);

                // Every whitespace char, for example the no-break space 160, folds to a plain
                // space.
                if (Char.IsWhiteSpace((char)i))
                {
                    sb.Append(' ');
                }
                else if (i < 128)
                {
                    // ASCII is copied as is, so 'A' stays 'A' and callers lowercase first;
                    // accented capitals such as 201 ('É') still fold to lowercase 'e' below.
                    sb.Append((char)i);
                }
                else if ((char)i == 'Æ' || (char)i == 'æ' || (char)i == 'Ǽ' || (char)i == 'ǽ')
                {
                    sb.Append("ae");
                }
                else if ((i >= 192 && i <= 197) || // latin 1                        
                        (i >= 224 && i <= 229) || // latin 1                        
                        (i >= 256 && i <= 261) || // latin extended A                        
                        (i >= 461 && i <= 462) || // latin extended A                        
                        (i >= 478 && i <= 481) || // latin extended A                        
                        (i >= 506 && i <= 507) || // latin extended B                        
                        (i >= 512 && i <= 515)) // latin extended B                        
                {
                    sb.Append('a');
                }
                else if (i == 'ß')
                {
                    sb.Append("ss");
                }
                else if ((char)i == 'Ç' || (char)i == 'ç' || // latin 1                        
                        (i >= 262 && i <= 269)) // latin extended A                        
                {
                    sb.Append("c");
                }
                else if ((i >= 270 && i <= 273)) // latin extended A                        
                {
                    sb.Append('d');
                }
                else if ((i >= 200 && i <= 203) || // latin 1                        
                        (i >= 232 && i <= 235) || // latin 1                        
                        (i >= 274 && i <= 283) || // latin extended A                        
                        (i >= 516 && i <= 519) || // latin extended B                        
                        (i >= 552 && i <= 553)) // latin extended B                        
                {
                    sb.Append('e');
                }
                else if ((i >= 284 && i <= 291)) // latin extended A                        
                {
                    sb.Append('g');
                }
                else if ((i >= 292 && i <= 295)) // latin extended A                        
                {
                    sb.Append('h');
                }
                else if ((i == 306 || i == 307)) // latin extended A                        
                {
                    sb.Append("ij");
                }
                else if ((i >= 204 && i <= 207) || // latin 1                        
                        (i >= 236 && i <= 239) || // latin 1                        
                        (i >= 296 && i <= 305) || // latin extended A                        
                        (i >= 463 && i <= 464) || // latin extended B                        
                        (i >= 520 && i <= 523)) // latin extended B                        
                {
                    sb.Append('i');
                }
                else if ((i >= 308 && i <= 309)) // latin extended A                        
                {
                    sb.Append('j');
                }
                else if ((i >= 310 && i <= 312)) // latin extended A                        
                {
                    sb.Append('k');
                }
                else if ((i >= 313 && i <= 322)) // latin extended A                        
                {
                    sb.Append('l');
                }
                else if (i == 'µ')
                {
                    sb.Append("mu");
                }
                else if ((char)i == 'Ñ' || (char)i == 'ñ' || // latin 1                        
                        (i >= 323 && i <= 331)) // latin extended A                        
                {
                    sb.Append('n');
                }
                else if ((i == 338 || i == 339)) // latin extended A                        
                {
                    sb.Append("oe");
                }
                else if ((i >= 210 && i <= 214) || // latin 1                        
                        (i >= 242 && i <= 246) || // latin 1                        
                        i == 176 || i == 186 || (char)i == 'Ø' || // latin 1                        
                        (char)i == 'ø' || // latin 1                        
                        (i >= 332 && i <= 337) || // latin extended A                        
                        (i >= 465 && i <= 466) || // latin extended A                        
                        (i >= 490 && i <= 491) || // latin extended A                        
                        (i >= 524 && i <= 527) || // latin extended B                        
                        (i >= 554 && i <= 561)) // latin extended B                        
                {
                    sb.Append('o');
                }
                else if ((i >= 340 && i <= 345)) // latin extended A                        
                {
                    sb.Append('r');
                }
                else if (i == 'ß')
                {
                    sb.Append("ss");
                }
                else if ((i >= 346 && i <= 353) || i == 'ß')
                {
                    sb.Append('s');
                }
                else if ((i >= 354 && i <= 359)) // latin extended A                        
                {
                    sb.Append('t');
                }
                else if ((i >= 217 && i <= 220) || // latin 1                        
                        (i >= 249 && i <= 252) || // latin 1                        
                        i == 181 || // latin 1                        
                        (i >= 360 && i <= 371) || // latin extended A                        
                        (i >= 467 && i <= 476) || // latin extended B                        
                        (i >= 532 && i <= 535)) // latin extended B                        
                {
                    sb.Append('u');
                }
                else if ((i >= 372 && i <= 373)) // latin extended A                        
                {
                    sb.Append('w');
                }
                else if ((i >= 374 && i <= 376)) // latin extended A                        
                {
                    sb.Append('y');
                }
                else if ((i >= 377 && i <= 383)) // latin extended A                        
                {
                    sb.Append('z');
                }
                else if (i == 161)
                {
                    sb.Append('!');
                }
                else if (i == 191)
                {
                    sb.Append('?');
                }

                // Stores the result. Nothing collected means the char maps to itself (for example
                // 215, which no branch names); one char goes straight into the table; two chars go
                // to __secondtable behind the 0xFFFF marker.
                if (sb.Length == 0)
                {
                    if ((char)i > 127)
                    {
                        __table[i] = (char)i;
                    }
                    else
                    {
                        __table[i] = (char)0;
                    }
                }
                else if (sb.Length == 1)
                {
                    __table[i] = sb[0];
                }
                else if (sb.Length == 2)
                {
                    __table[i] = (char)0xFFFF;
                    __secondtable[i] = sb.ToString();
                }
            }
        }

        /// <summary>
        /// normalize = false is much cheaper since it doesn't require compatability normalization.
        /// It removes diacritics and special chars and only provides default handling (locale
        /// handling is non existant atm). It's suited for fast sorting but not for aurally matching or indexing.
        /// normalize = true provides the same culture specific handling as MSeach when it indexes.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="normalize"></param>
        /// <returns></returns>
        public static string DefaultFilterKey(string name, bool normalize = false)
        {
            if (name == null)
            {
                return null;
            }

            // This path only applies FormKC; it does not trim, lowercase or fold the text.
            if (normalize)
            {
                string newname;
                try
                {
                    newname = name.Normalize(NormalizationForm.FormKC);
                }
                catch
                {
                    // Normalize throws on invalid UTF-16 such as a lone surrogate, and the text is
                    // then returned as given.
                    newname = name;
                }

                return newname;
            }

            var sb = new StringBuilder();

            char last = ' ';

            name = name.Trim().ToLowerInvariant();

            foreach (var c in name)
            {
                // A whitespace char is skipped only when the last emitted char is already a space,
                // so runs collapse to one space; "  Crème   Brûlée " becomes "creme brulee".
                if (!Char.IsWhiteSpace(c) || !Char.IsWhiteSpace(last))
                {
                    AppendKeyChar(c, sb);
                    // Guards against a first char that folds to nothing, which leaves the builder
                    // empty.
                    if (sb.Length > 0)
                    {
                        last = sb[sb.Length - 1];
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// This is for searching and filtering. It is less destructive than default filter key. It lowercases, 
        /// trims extra whitespace and removes only selected diacritics.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string NormalizedSearchKey(string name)
        {
            if (name == null)
            {
                return null;
            }

            if (name.Length == 0)
            {
                return "";
            }

            var sb = new StringBuilder();

            foreach (var c in name)
            {
                // Each whitespace char becomes its own space, so inner runs keep their length and
                // only the ends are trimmed.
                if (Char.IsWhiteSpace(c))
                {
                    sb.Append(' ');
                }
                else
                {
                    // Lowercasing before the lookup folds capitals as well; "Ærø" becomes "aero".
                    AppendKeyChar(Char.ToLowerInvariant(c), sb);
                }
            }

            return sb.ToString().Trim();
        }

        public static string ExpandedSearchKey(string name)
        {
            if (name == null)
            {
                return null;
            }

            if (name.Length == 0)
            {
                return "";
            }

            // Number abbreviations that are treated as aliases of one another.
            string[] expand = {
                 "nos.", "nrs.", "nr.", "nº.", "nro.", "no."

            };

            var initial = NormalizedSearchKey(name);

            // Expansions are appended to the normalized key, so the result always starts with
            // NormalizedSearchKey(name).
            var sb = new StringBuilder(initial);

            // Splitting on single spaces yields empty words where spaces repeat, and those words
            // add nothing.
            foreach (var word in initial.Split(' '))
            {
                // When a word is one of the abbreviations, expand.Join(" ") is appended, so the
                // text also carries the other forms.
                if (expand.Contains(word))
                {
                    sb.Append(" ");
                    sb.Append(expand.Join(" "));
                }

                bool haspunct = false;
                var spaced = new StringBuilder();
                var joined = new StringBuilder();

                foreach (var c in word)
                {
                    if (Char.IsPunctuation(c))
                    {
                        haspunct = true;
                        spaced.Append(' ');
                    }
                    else
                    {
                        spaced.Append(c);
                        joined.Append(c);
                    }
                }

                // For a word with punctuation, two variants are appended: one with the punctuation
                // turned into spaces and one with it removed. "rock'n'roll" adds " rock n roll"
                // and " rocknroll". A variant that is empty or equal to the word is left out.
                if (haspunct)
                {
                    var spacedword = spaced.ToString().Trim();
                    var joinedword = joined.ToString().Trim();

                    if (spacedword.Length > 0 && spacedword != word)
                    {
                        sb.Append(" " + spacedword);
                    }

                    if (joinedword.Length > 0 && joinedword != word)
                    {
                        sb.Append(" " + joinedword);
                    }
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// where possible the merge key will be the same instance of the string, sharememory,
        /// merge keys should use defaultfilterkey. Maybe actually just share memory.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string DefaultWorkMergeKey(string name, string sharememory = null)
        {
            if (name == null)
            {
                return null;
            }

            if (name.Length == 0)
            {
                return "";
            }

            // Cuts off a trailing "(...)" or "[...]" suffix, so "Symphony Nr. 5 (Live)" continues
            // as "Symphony Nr. 5". When the opening bracket is missing or at index 0, pos is not
            // above 0 and the name is kept whole.
            if (name.EndsWith(")"))
            {
                var pos = name.LastIndexOf('(');
                if (pos > 0)
                {
                    name = name.Substring(0, pos).Trim();
                }
            }
            else if (name.EndsWith("]"))
            {
                var pos = name.LastIndexOf('[');
                if (pos > 0)
                {
                    name = name.Substring(0, pos).Trim();
                }
            }

            // Stripping can leave nothing, as with "   (live)", where only spaces come before the
            // bracket and they trim away.
            if (name.Length == 0)
            {
                return "";
            }

            var sb = new StringBuilder(); // might be a bit wasteful

            // After trimming, the lowercased text has " nr." and " nr " rewritten as " no." and "
            // no ". The alias needs the leading space, so a name that starts with "nr" is not
            // rewritten.
            if (Char.IsWhiteSpace(name[0]) || Char.IsWhiteSpace(name[name.Length - 1]))
            {
                name = name.Trim();
            }

            // These patterns are aliases.
            var replacement = name.ToLowerInvariant().Replace(" nr.", " no.").Replace(" nr ", " no ");

            foreach (var c in replacement)
            {
                // check for punctuation and replace with space
                var r = c;

                // Punctuation and symbols become spaces, which the next check then drops, so only
                // the other chars remain, folded. "Symphony Nr. 5 (Live)" ends as "symphonyno5".
                if (Char.IsPunctuation(r) || Char.IsSymbol(r))
                {
                    r = ' ';
                }

                // then remove whitespace
                if (!Char.IsWhiteSpace(r))
                {
                    AppendKeyChar(r, sb);
                }
            }

            string merge_key = sb.ToString();

            // When sharememory has equal text, that same instance is returned, so callers can keep
            // one string for equal keys. A null sharememory never matches, because the computed
            // key is never null.
            if (merge_key == sharememory)
            {
                return sharememory;
            }
            else
            {
                return merge_key;
            }
        }

        /// <summary>
        /// Same as DefaultWorkMergeKey, but without the bracket stripping and the "nr" alias;
        /// "Hello, World!" gives "helloworld".
        /// </summary>
        public static string DefaultMergeKey(string name, string sharememory = null)
        {
            if (name == null)
            {
                return null;
            }

            if (name.Length == 0)
            {
                return "";
            }

            var sb = new StringBuilder(); // might be a bit wasteful

            if (Char.IsWhiteSpace(name[0]) || Char.IsWhiteSpace(name[name.Length - 1]))
            {
                name = name.Trim();
            }

            foreach (var c in name)
            {
                // check for punctuation and replace with space
                var r = c;

                if (Char.IsPunctuation(r) || Char.IsSymbol(r))
                {
                    r = ' ';
                }

                // Lowercasing happens per char before folding.
                r = Char.ToLowerInvariant(r);

                // then remove whitespace
                if (!Char.IsWhiteSpace(r))
                {
                    AppendKeyChar(r, sb);
                }
            }

            string merge_key = sb.ToString();

            if (merge_key == sharememory)
            {
                return sharememory;
            }
            else
            {
                return merge_key;
            }
        }

        // use this for painting, matching any highlight regex won't work
        public static bool SortKey_IsSkipChar(char c)
        {
            // DefaultSortKey moves these five chars out of the key and into its trailing suffix.
            if (c == '.' || c == ',' || c == ':' || c == '\'' || c == '"')
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applied after the punctuation pass, so a '-' after the first letter has already become a
        /// space by the time it gets here.
        /// </summary>
        private static char SortKey_TranslateChar(char c)
        {
            switch (c)
            {
                case '-':
                    return ' ';
                case '¿':
                    return '?';
                case '¡':
                    return '!';
                default:
                    return c;
            }
        }

        /// <summary>
        /// Builds a sort key. Leading punctuation is kept. Later punctuation becomes a space and is
        /// collected into a suffix, so "a.b" sorts as "a b ." and the punctuation only breaks ties.
        /// A leading "the " is moved to the end, and an empty result becomes "_" so the key is
        /// never empty.
        /// </summary>
        public static string DefaultSortKey(string name, bool is_path = false)
        {
            if (name == null)
            {
                return null;
            }

            var sb = new StringBuilder();
            StringBuilder skipped_char_builder = null;
            char last = ' ';
            // Position of c in the trimmed, lowercased name, used to look at its neighbours.
            int offset = -1;

            name = name.Trim().ToLowerInvariant();
            // Stays false until the first char that is neither punctuation nor a symbol;
            // punctuation before that char is left in place.
            bool found_non_puncts = false;

            foreach (var c_original in name)
            {
                char c = c_original;
                offset += 1;

                if (Char.IsPunctuation(c) || Char.IsSymbol(c))
                {
                    if (!found_non_puncts)
                    {
                        // leading punctiation is not skipped
                    }
                    else
                    {

                        // An apostrophe between two letters is dropped outright instead of being
                        // collected, so "don't" sorts as "dont".
                        if (c == '\'' && offset > 0 && Char.IsLetter(name[offset - 1]) && offset < name.Length - 1 && Char.IsLetter(name[offset + 1]))
                        {
                            continue; // skipped
                        }

                        // In a path, backslash becomes '/' and '/' stays in place, so separators
                        // still order the segments. Any other punctuation is collected into the
                        // suffix as usual.
                        if (is_path)
                        {
                            if (c == '\\')
                            {
                                c = '/';
                            }
                            else if (c != '/')
                            {
                                if (skipped_char_builder == null)
                                {
                                    skipped_char_builder = new StringBuilder();
                                }
                                skipped_char_builder.Append(c);
                                c = ' ';
                            }
                        }
                        else
                        {
                            if (skipped_char_builder == null)
                            {
                                skipped_char_builder = new StringBuilder();
                            }
                            skipped_char_builder.Append(c);
                            c = ' ';
                        }
                    }
                }
                else
                {
                    found_non_puncts = true;
                }

                // back handling... 
                switch ((int)c)
                {
                    // Only a leading '¡' or '¿' still reaches this switch, since later ones are
                    // already spaces.
                    case 161:
                        c = '!';
                        break;
                    case 191:
                        c = '?';
                        break;
                }

                c = SortKey_TranslateChar(c);

                // Also catches skip chars that were left in place as leading punctuation, so
                // "...abc" sorts as "abc ...".
                if (SortKey_IsSkipChar(c))
                {
                    if (skipped_char_builder == null)
                    {
                        skipped_char_builder = new StringBuilder();
                    }
                    skipped_char_builder.Append(c);
                    continue;
                }

                // Whitespace runs collapse as in DefaultFilterKey. Because last starts as a space,
                // a leading '-' that became a space is dropped, so "-abc" gives "abc".
                if (!Char.IsWhiteSpace(c) || !Char.IsWhiteSpace(last))
                {
                    AppendKeyChar(c, sb);
                    if (sb.Length > 0)
                    {
                        last = sb[sb.Length - 1];
                    }
                }
            }

            // The suffix holds the collected chars unfolded, in the order they appeared.
            if (skipped_char_builder != null)
            {
                sb.Append(' ');
                sb.Append(skipped_char_builder);
            }

            string ret = sb.ToString();

            // "The Beatles" becomes "beatles the". The check runs after the suffix is added and
            // needs the space, so "theory" is left alone.
            if (ret.StartsWith("the "))
            {
                ret = ret.Substring(4) + " the";
            }

            if (ret.Length == 0)
            {
                ret = "_";
            }

            return ret;
        }

        [Obsolete("Use KeyNameHelper.DefaultSortKey instead")]
        public static string DefaultKeyName(string name)
        {
            return DefaultSortKey(name);
        }

        [Obsolete("Use KeyNameHelper.DefaultSortKey instead")]
        public static string DefaultKeyName(string name, ref string keyname)
        {
            return DefaultSortKey(name, ref keyname);
        }

        /// <summary>
        /// Computes the key only while cache is null and stores it there. A null name gives null,
        /// so in that case it is computed again on every call.
        /// </summary>
        public static string DefaultSortKey(string name, ref string cache)
        {
            if (cache != null)
            {
                return cache;
            }

            return cache = DefaultSortKey(name);
        }

        /// <summary>
        /// The same caching, for DefaultMergeKey.
        /// </summary>
        public static string DefaultMergeKey(string name, ref string cache)
        {
            if (cache != null)
            {
                return cache;
            }

            return cache = DefaultMergeKey(name);
        }
    }
}
