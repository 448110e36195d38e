/*
 * Tests whether one string contains another, folding accented and ligature characters in the outer
 * string onto plain lowercase letters in the inner one. Contains lowercases the inner string and
 * passes it through ContainsInnerStringMustBeLowercase to _Contains. _Contains tries each start
 * position of the outer string and walks both strings with separate indexes. That lets one outer
 * ligature consume two inner chars and lets stray combining marks in the outer text be skipped.
 * The only shared state is a 128-entry lowercase table, filled once by the static constructor.
 */
using System;

namespace Eldelin
{
	public static class UnicodeSubstringHelper
	{
        /// <summary>
        /// Holds Char.ToLowerInvariant of chars 0 to 127, so lowering the common ASCII case is a
        /// single array read.
        /// </summary>
        private static char[] __lowertable;

        /// <summary>
        /// The static constructor runs before any member of the class is used, so the table is
        /// always filled before _Contains reads it.
        /// </summary>
        static UnicodeSubstringHelper()
        {
            __lowertable = new char[128];
            for (int i = 0; i < __lowertable.Length; ++i)
                __lowertable[i] = Char.ToLowerInvariant((char)i);
        }

        /// <summary>
        /// Only ASCII is lowered. Any char from 128 up comes back unchanged, so the switch in
        /// _Contains lists both cases where it needs them (such as 'Æ' and 'æ'), and its default
        /// branch lowers again.
        /// </summary>
        private static char _char_ToLower(char p)
        {
            if (p < 128)
                return __lowertable[p];
            return p; // don't do special casing
        }

		/// <summary>
		/// Precondition: the inner string is already lowercase. Outer chars are only lowered, so an
		/// uppercase inner letter never meets an equal ASCII outer char; for example, "A" is not
		/// found in "abc".
		/// </summary>
		public static bool ContainsInnerStringMustBeLowercase(string outerstring, string innerstring)
		{
			return _Contains(outerstring, innerstring);
		}

        /// <summary>
        /// Lowercases the inner string with the invariant culture so callers may pass any case; a
        /// null inner string throws NullReferenceException at this call.
        /// </summary>
        public static bool Contains(string outerstring, string innerstring)
        {
            return ContainsInnerStringMustBeLowercase(outerstring, innerstring.ToLowerInvariant());
        }

		
		// looking for the outerstring inside of the inner string is NOT what you want to do, because matched from the outer forward

		public static bool _Contains(string outerstring, string innerstring)
		{
            if (innerstring.Length == 0)
                return true;    // matches anything

            // Every index is tried as a start, with no up-front length check. Ligatures let the
            // inner index run ahead of the outer one, so a shorter outer string can still match:
            // "æ" contains "ae".
            for (int i = 0; i < outerstring.Length; ++i)
            {
                {
                    // Reset for each start position; any case below that clears it ends the inner
                    // walk for this i.
                    bool match = true;

                    // k walks outerstring apart from j: a ligature takes two chars of innerstring,
                    // a combining mark none unless innerstring has the same mark there.
                    for (int j = 0, k = i; j < innerstring.Length; ++j, ++k)
                    {
                        // The candidate ran past the outer string's end before every inner char
                        // was consumed, so this start position fails and the next one is tried.
                        if (k >= outerstring.Length)
                        {
                            match = false;              // ran off the end
                            break;
                        }

                        // The inner char being matched; the switch below is keyed on it.
                        char seekchar = innerstring[j];
                        // At the last inner char this is '\0', so a ligature needing a second
                        // letter cannot match there; for example, inner "a" fails against outer
                        // "æ".
                        char nextchar = j == innerstring.Length-1 ? '\0' : innerstring[j+1];
                        // The outer char, lowered only if ASCII.
                        char substr_ch = _char_ToLower(outerstring[k]);

                        // ASCII outer chars need exact equality. For that reason an accented inner
                        // letter never matches a plain ASCII outer letter: inner "é" is not found
                        // in outer "e".
                        if (substr_ch < 128)  // common case
                        {
                            if (substr_ch != seekchar)
                            {
                                match = false;
                                break;
                            }
                            continue;
                        }

                        // An outer char in 768 to 879 that differs from the inner char is skipped.
                        // Decrementing j cancels the loop's ++j, so only k moves on. Example:
                        // outer 'e', 769, 'x' against inner "ex". At k=1, char 769 is skipped with
                        // j still on 'x', and k=2 then matches.
                        if (substr_ch >= 768 && substr_ch < 880 && substr_ch != seekchar)
                        {
                            --j;
                            continue;
                        }

                        // From here the outer char is non-ASCII and not a skipped mark. Each
                        // letter case accepts only its listed code points; all other outer chars
                        // clear match.
                        switch (seekchar)  // could use a bigass table here, but really needs if to determine which one to use (or maybe not).  it's just constant time anyway, since we're doing case insensitive.
                        {
                            // Inner 'b' matches only outer char 223, which the 's' case also
                            // accepts.
                            case 'b':
                                if (substr_ch != 223)
                                    match = false;
                                break;

                            // Inner 'a' either pairs with a two-letter ligature or accepts one of
                            // the code-point ranges in the default branch.
                            case 'a':
                                switch (substr_ch)
                                {
                                    case 'Æ':
                                    case 'æ':
                                    case 'Ǽ':
                                    case 'ǽ':
                                        // AE aka ae ligature.  this will be 'ae'
                                        if (nextchar == 'e')
                                        {
                                            // The extra j++ plus the loop's ++j consumes both 'a'
                                            // and 'e' for one outer char. Example: outer "æther"
                                            // against inner "aeth" puts j on 't' while k moves to
                                            // 't'.
                                            j++;
                                        }
                                        else
                                        {
                                            match = false;
                                        }

                                        break;

                                    default:
                                        // Accepts only the seven listed ranges; for example, outer
                                        // char 300 against inner 'a' fails.
                                        if ((substr_ch < 192 || substr_ch > 197)
                                                && (substr_ch < 224 || substr_ch > 229)
                                                && (substr_ch < 256 || substr_ch > 261)
                                                && (substr_ch < 461 || substr_ch > 462)
                                                && (substr_ch < 478 || substr_ch > 481)
                                                && (substr_ch < 506 || substr_ch > 507)
                                                && (substr_ch < 512 || substr_ch > 515))  // Ȃ
                                        {
                                            match = false;
                                        }
                                        break;
                                }
                                break;

                            case 'c':
                                // 'c' accepts the two case labels directly and otherwise only 262
                                // to 269.
                                switch (substr_ch)
                                {
                                    case 'Ç':
                                    case 'ç':
                                        break;

                                    default:
                                        if (substr_ch < 262 || substr_ch > 269)
                                        {
                                            match = false;
                                        }
                                        break;
                                }
                                break;

                            case 'd':
                                // The empty then-branch means accepted. The same accept-or-fail
                                // shape is used for 'j', 'k', 'l', 'r', 't', 'w', 'y' and 'z'.
                                if (substr_ch >= 270 && substr_ch <= 273)
                                {
                                }
                                else
                                {
                                    match = false;
                                }
                                break;

                            case 'e':
                                if ((substr_ch < 200 || substr_ch > 203)
                                     && (substr_ch < 232 || substr_ch > 235)
                                     && (substr_ch < 274 || substr_ch > 283)
                                     && (substr_ch < 516 || substr_ch > 519)
                                     && (substr_ch < 552 || substr_ch > 553)) // Ȩ
                                {
                                    match = false;
                                }
                                break;

                            case 'f':
                                // No non-ASCII outer char matches inner 'f'; 'p', 'q', 'v' and 'x'
                                // are handled the same way.
                                match = false;
                                break;

                            case 'g':
                                if (substr_ch < 284 || substr_ch > 291)
                                {
                                    match = false;
                                }                                    
                                break;

                            case 'h':
                                if (substr_ch < 292 || substr_ch > 295)
                                {
                                    match = false;
                                }                                    
                                break;

                            case 'i':
                                // Outer 306 or 307 needs the next inner char to be 'j' and then
                                // consumes it. Any other outer char falls to the range list.
                                if (substr_ch == 306 || substr_ch == 307)
                                {
                                    // ligature ij
                                    if (nextchar == 'j')
                                    {
                                        j++;
                                    }
                                    else
                                    {
                                        match = false;
                                    }
                                }
                                else if ((substr_ch < 204 || substr_ch > 207)
                                          && (substr_ch < 236 || substr_ch > 239)
                                          && (substr_ch < 296 || substr_ch > 305)
                                          && (substr_ch < 463 || substr_ch > 464)
                                          && (substr_ch < 520 || substr_ch > 523)) // Ȋ
                                {
                                    match = false;
                                }                                    
                                break;

                            case 'j':
                                if (substr_ch >= 308 && substr_ch <= 309)
                                {
                                }
                                else
                                {
                                    match = false;
                                }                                    
                                break;

                            case 'k':
                                if (substr_ch >= 310 && substr_ch <= 312)
                                { 
                                }
                                else
                                {
                                    match = false;
                                }                                    
                                break;

                            case 'l':
                                if ((substr_ch >= 313) && (substr_ch <= 322))
                                {
                                }
                                else
                                {
                                    match = false;
                                }
                                break;

                            case 'm':
                                // Inner 'm' matches only outer 181, and only when the inner text
                                // goes on with 'u', so "mu" is consumed by that one char. The 'u'
                                // case also accepts 181 alone.
                                if (substr_ch == 181)
                                {
                                    // μ -- micro symbol, represents μ, which is pronounced 'mu'
                                    if (nextchar == 'u')
                                    {
                                        j++;
                                    }
                                    else
                                    {
                                        match = false;
                                    }
                                }
                                else
                                {
                                    match = false;
                                }
                                break;

                            case 'n':
                                // 'n' accepts the two case labels or the range 323 to 331.
                                if (substr_ch == 'Ñ' || substr_ch == 'ñ')
                                {
                                }
                                else if ((substr_ch >= 323) && (substr_ch <= 331))
                                {
                                }
                                else
                                {
                                    match = false;
                                }
                                break;

                            case 'o':
                                // 338 or 339 needs a following inner 'e', the same way the 'a'
                                // ligatures do. Then come contiguous ranges and single code
                                // points, each accepting through an empty branch.
                                if (substr_ch == 338 || substr_ch == 339)
                                {
                                    // ligature oe
                                    if (nextchar == 'e')
                                    {
                                        j++;
                                    }
                                    else
                                    {
                                        match = false;
                                    }
                                }
                                else if ((substr_ch >= 210) && (substr_ch <= 214))
                                {
                                }
                                else if ((substr_ch >= 242) && (substr_ch <= 246))
                                {
                                }
                                else if ((substr_ch == 186) || (substr_ch == 176) 
                                        || (substr_ch == 216) || (substr_ch == 248)
                                        || (substr_ch == 186) || (substr_ch == 176))
                                {
                                    // º° = 186, Ø ø
                                }
                                else if ((substr_ch >= 332) && (substr_ch <= 337))
                                {
                                }
                                else if ((substr_ch >= 465) && (substr_ch <= 466)) // ǒ
                                { 
                                }
                                else if ((substr_ch >= 490) && (substr_ch <= 491)) // Ǭ
                                { 
                                }
                                else if ((substr_ch >= 524) && (substr_ch <= 527)) // Ȍ
                                { 
                                }
                                else if ((substr_ch >= 554) && (substr_ch <= 561)) // Ȫ
                                { 
                                }
                                else
                                {
                                    match = false;
                                }
                                break;

                            case 'p':
                                match = false;
                                break;

                            case 'q':
                                match = false;
                                break;

                            case 'r':
                                if ((substr_ch >= 340) && (substr_ch <= 345))
                                {
                                }
                                else
                                {
                                    match = false;
                                }
                                break;

                            case 's':
                                // Outer 223 with inner "ss" consumes both letters. Because 223 is
                                // also accepted alone, inner "ase" and "asse" are both found in
                                // outer 'a', 223, 'e'.
                                if (substr_ch == 223 && nextchar == 's')
                                {
                                    // double s matches beta ligature
                                    j++;
                                }
                                else if (substr_ch >= 346 && substr_ch <= 353)
                                {
                                }
                                else
                                {
                                    if (substr_ch != 223)  // s and double s match the beta too.
                                    {
                                        match = false;
                                    }
                                }
                                break;

                            case 't':
                                if ((substr_ch >= 354) && (substr_ch <= 359))
                                {
                                }
                                else
                                {
                                    match = false;
                                }
                                break;

                            case 'u':
                                // 'u' accepts several ranges plus 181, so 181 can stand for 'u'
                                // alone or, through the 'm' case, for "mu".
                                if ((substr_ch >= 217) && (substr_ch <= 220))
                                {
                                }
                                else if ((substr_ch >= 249) && (substr_ch <= 252))
                                {
                                }
                                else if (substr_ch == 181) // μ
                                {
                                }
                                else if ((substr_ch >= 360) && (substr_ch <= 371))
                                {
                                }
                                else if ((substr_ch >= 467) && (substr_ch <= 476)) // ǔ
                                {
                                }
                                else if ((substr_ch >= 532) && (substr_ch <= 535)) // ȕ
                                {
                                }
                                else
                                {
                                    match = false;
                                }
                                break;

                            case 'v':
                                match = false;
                                break;

                            case 'w':
                                if (substr_ch >= 372 && substr_ch <= 373)
                                {
                                }
                                else
                                {
                                    match = false;
                                }                                    
                                break;

                            case 'x':
                                match = false;
                                break;

                            case 'y':
                                if (substr_ch >= 374 && substr_ch <= 376)
                                {
                                }
                                else
                                {
                                    match = false;
                                }                                    
                                break;

                            case 'z':
                                if (substr_ch >= 377 && substr_ch <= 383)
                                {
                                }
                                else
                                {
                                    match = false;
                                }                                    
                                break;

                            case '?':
                                // An inner '?' matches an ASCII '?' on the common path, or char
                                // 191 here, and nothing else.
                                if (substr_ch != 191)
                                {
                                    // ¿ is the inverted question mark
                                    match = false;
                                }
                                break;

                            case '!':
                                if (substr_ch != 161)
                                {
                                    // ¡ is the inverted exclamation point
                                    match = false;
                                }
                                break;

                            default:
                                // Inner chars outside these cases, including non-ASCII letters,
                                // are compared with the invariant-lowercased outer char; inner 'é'
                                // matches outer 'É'.
                                if (Char.ToLowerInvariant(substr_ch) != seekchar)
                                {
                                    match = false;
                                }
                                break;
                        }

                        // Ends this start position; the outer loop moves on to i+1.
                        if (!match)
                            break;
                    }

                    // All inner chars were consumed without a failure.
                    if (match)
                        return true;
                }
            }
			
			// No start position matched, which includes an empty outer string with a non-empty
			// inner one.
			return false;
		}
	}
}
