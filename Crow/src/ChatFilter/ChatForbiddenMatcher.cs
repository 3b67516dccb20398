/*
 * Decides whether chat text contains a forbidden word after folding it into classified units: each
 * code point is NFKD-decomposed and lowercased, so Hangul syllables become conjoining jamo and
 * full-width Latin folds to ASCII. The constructor folds the given words and the built-in lists
 * the same way into a trie, a set of whole-token words and a list of allow phrases. Contains
 * checks whole tokens first, then walks the trie from every letter or digit, letting a match skip
 * digits, spaces, punctuation, laughter jamo and marks and collapse repeated letters. A hit is
 * excused only when an allow phrase around it lists that word.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ChatFilter
{
    public sealed class ChatForbiddenMatcher
    {
        /// <summary>
        /// Added to the trie on top of the constructor's words, so they match anywhere in the text
        /// with the same skipping and repeat collapsing as any other entry.
        /// </summary>
        public static readonly string[] ExtraForbiddenWords = new string[]
        {
            "ㅅㅂ", "ㅆㅂ", "ㅂㅅ",
            "ㅅㄲ", "ㄱㅅㄲ",
            "ㅈㄹ", "ㅈㄴ", "ㅁㅊ",
            "ㄲㅈ", "ㅆㄹㄱ",
            "좆같", "좃같",
        };

        /// <summary>
        /// Matched only as a whole token, so they never hit inside a longer word: HasStandalone
        /// compares each run of letters between spaces or punctuation against these.
        /// </summary>
        public static readonly string[] StandaloneForbiddenWords = new string[]
        {
            "좆", "좃", "씹", "ㅄ",
        };

        /// <summary>
        /// Each key is a phrase that excuses the listed words, but only for candidates lying wholly
        /// inside it; for instance, if 시발 is a listed word, 시발점 folds to eight jamo units, and its
        /// span 0–7 covers the candidate at 0–4, so that hit is dropped.
        /// </summary>
        private static readonly KeyValuePair<string, string[]>[] AllowRuleSource = new KeyValuePair<string, string[]>[]
        {
            new KeyValuePair<string, string[]>("시발점", new[] { "시발" }),
            new KeyValuePair<string, string[]>("시발역", new[] { "시발" }),
            new KeyValuePair<string, string[]>("보지마", new[] { "보지" }),
            new KeyValuePair<string, string[]>("보지말", new[] { "보지" }),
            new KeyValuePair<string, string[]>("보지도", new[] { "보지" }),
            new KeyValuePair<string, string[]>("보지않", new[] { "보지" }),
            new KeyValuePair<string, string[]>("보지못", new[] { "보지" }),
            new KeyValuePair<string, string[]>("자지마", new[] { "자지" }),
            new KeyValuePair<string, string[]>("자지말", new[] { "자지" }),
            new KeyValuePair<string, string[]>("자지않", new[] { "자지" }),
            new KeyValuePair<string, string[]>("자지못", new[] { "자지" }),
            new KeyValuePair<string, string[]>("새끼고양이", new[] { "새끼" }),
            new KeyValuePair<string, string[]>("새끼강아지", new[] { "새끼" }),
            new KeyValuePair<string, string[]>("새끼손가락", new[] { "새끼" }),
            new KeyValuePair<string, string[]>("새끼발가락", new[] { "새끼" }),
        };

        /// <summary>
        /// A token made only of repetitions of this character, once folded, counts as forbidden on
        /// its own.
        /// </summary>
        private const string MiddleFingerSource = "ㅗ";
        /// <summary>
        /// Words of at most this many ASCII letters must not touch another ASCII letter on either
        /// side.
        /// </summary>
        private const int ShortLatinMaxLength = 3;

        /// <summary>
        /// Folded form of MiddleFingerSource; IsStandaloneToken strips it out to see whether
        /// anything else remains.
        /// </summary>
        private readonly string middleFinger;
        /// <summary>
        /// Trie root; each edge is one folded character, and a node with Word set ends a forbidden
        /// word.
        /// </summary>
        private readonly Node root = new Node();
        private readonly HashSet<string> standalone = new HashSet<string>();
        private readonly List<AllowRule> allowRules = new List<AllowRule>();

        public ChatForbiddenMatcher(IEnumerable<string> words)
        {
            // Every word goes through ToChatWord so trie edges use the same folded characters as
            // the text units; a word made only of compatibility ㅋ, ㅎ, ㅠ or ㅜ folds to nothing, and
            // Add drops it.
            foreach (string word in words) Add(ToChatWord(word));
            for (int i = 0; i < ExtraForbiddenWords.Length; i++) Add(ToChatWord(ExtraForbiddenWords[i]));
            for (int i = 0; i < StandaloneForbiddenWords.Length; i++)
                standalone.Add(string.Concat(ToChatWord(StandaloneForbiddenWords[i])));

            middleFinger = string.Concat(ToChatWord(MiddleFingerSource));
            for (int i = 0; i < AllowRuleSource.Length; i++)
            {
                var exempt = new HashSet<string>();
                string[] values = AllowRuleSource[i].Value;
                for (int j = 0; j < values.Length; j++) exempt.Add(string.Concat(ToChatWord(values[j])));
                // Phrase stays a character list so AllowedSpans can compare it unit by unit.
                allowRules.Add(new AllowRule
                {
                    Phrase = ToChatWord(AllowRuleSource[i].Key),
                    Exempt = exempt,
                });
            }
        }

        /// <summary>
        /// Standalone tokens decide at once; otherwise every trie candidate must lie inside an
        /// allow span that exempts its word, and a single uncovered candidate makes the text
        /// forbidden. Allow spans are computed only when there is at least one candidate.
        /// </summary>
        public bool Contains(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            var units = ToChatUnits(text);
            if (HasStandalone(units)) return true;
            var candidates = FindCandidates(units);
            if (candidates.Count == 0) return false;

            var allow = AllowedSpans(units);
            for (int n = 0; n < candidates.Count; n++)
            {
                var candidate = candidates[n];
                bool allowed = false;
                // Start and End are unit indices, and the span must enclose both of them; a span
                // exempting a different word does not help.
                for (int i = 0; i < allow.Count && !allowed; i++)
                    allowed = allow[i].Exempt.Contains(candidate.Word)
                        && candidate.Start >= allow[i].Start
                        && candidate.End <= allow[i].End;
                if (!allowed) return true;
            }
            return false;
        }

        /// <summary>
        /// Inserts one folded word, creating nodes as needed; re-adding a word reuses its path and
        /// sets the same flags again, and an empty list is ignored.
        /// </summary>
        private void Add(IList<string> characters)
        {
            if (characters.Count == 0) return;
            var node = root;
            for (int i = 0; i < characters.Count; i++)
            {
                Node child;
                if (!node.Children.TryGetValue(characters[i], out child))
                {
                    child = new Node();
                    node.Children[characters[i]] = child;
                }
                node = child;
            }

            node.Word = string.Concat(characters);
            // True only for one to three characters that are all a–z, e.g. "ass" but not "asss" or
            // any Korean word.
            bool latin = characters.Count <= ShortLatinMaxLength;
            for (int i = 0; i < characters.Count && latin; i++) latin = IsLatinLetter(characters[i]);
            node.ShortLatin = latin;
            // Records whether the word ends in a conjoining vowel, so Accepts can refuse a hit
            // whose syllable carries on with a final consonant.
            node.EndsWithVowel = IsMedialVowel(char.ConvertToUtf32(characters[characters.Count - 1], 0));
        }

        /// <summary>
        /// Splits units into tokens at spaces and punctuation, building each token from letters
        /// only; digits, emotive units and marks are dropped without splitting, so "좆1" still
        /// yields the bare token. The last token is checked after the loop.
        /// </summary>
        private bool HasStandalone(IList<Unit> units)
        {
            var token = new StringBuilder();
            for (int i = 0; i < units.Count; i++)
            {
                var unit = units[i];
                if (unit.Cls == UnitClass.Space || unit.Cls == UnitClass.Punct)
                {
                    if (IsStandaloneToken(token)) return true;
                    token.Clear();
                    continue;
                }
                if (unit.Cls == UnitClass.Letter) token.Append(unit.Ch);
            }
            return IsStandaloneToken(token);
        }

        /// <summary>
        /// A token is forbidden if it equals a standalone word, or if removing every copy of the
        /// folded middle-finger character leaves nothing, as with "ㅗㅗㅗ".
        /// </summary>
        private bool IsStandaloneToken(StringBuilder token)
        {
            if (token.Length == 0) return false;
            string value = token.ToString();
            return standalone.Contains(value)
                || value.Replace(middleFinger, string.Empty).Length == 0;
        }

        /// <summary>
        /// For each letter or digit that begins a trie edge, explores with an explicit stack every
        /// reading of the following units: step down the trie, absorb a repeat, or skip a
        /// non-letter unit. Each word end reached that passes Accepts yields a candidate from the
        /// start to that unit, so one start can yield several overlapping candidates.
        /// </summary>
        private List<Candidate> FindCandidates(IList<Unit> units)
        {
            var found = new List<Candidate>();
            // Next is the unit to read; First is the character of the latest trie step, which a
            // repeat must equal; SkippedBreak records a skipped space or punctuation; LastWord is
            // the last unit consumed as part of the word.
            var stack = new Stack<(int Next, Node Node, string First, bool SkippedBreak, int LastWord)>();
            for (int start = 0; start < units.Count; start++)
            {
                var begin = units[start];
                if (begin.Cls != UnitClass.Letter && begin.Cls != UnitClass.Digit) continue;
                Node startNode;
                if (!root.Children.TryGetValue(begin.Ch, out startNode)) continue;

                // Both are reset for each start; nodeIds gives each node a small number so that
                // whole states can be keyed as strings.
                var visited = new HashSet<string>();
                var nodeIds = new Dictionary<Node, int>();
                stack.Clear();
                stack.Push((start + 1, startNode, begin.Ch, false, start));
                while (stack.Count > 0)
                {
                    var state = stack.Pop();
                    int nodeId;
                    if (!nodeIds.TryGetValue(state.Node, out nodeId))
                    {
                        nodeId = nodeIds.Count;
                        nodeIds[state.Node] = nodeId;
                    }
                    string key = state.Next + "|" + nodeId + "|" + state.First + "|"
                               + (state.SkippedBreak ? 1 : 0) + "|" + state.LastWord;
                    // Repeats and skips can reach the same state by different routes, so a state
                    // already explored from this start is dropped.
                    if (!visited.Add(key)) continue;

                    // Requiring LastWord to be the previous unit reports a word once, when its
                    // last character is read, and not again after each trailing skipped unit.
                    if (state.LastWord == state.Next - 1 && state.Node.Word != null
                        && Accepts(units, start, state.LastWord, state.Node, state.SkippedBreak))
                    {
                        found.Add(new Candidate
                        {
                            Word = state.Node.Word,
                            Start = start,
                            End = state.LastWord,
                        });
                    }

                    if (state.Next >= units.Count) continue;
                    var unit = units[state.Next];

                    if (unit.Cls == UnitClass.Letter || unit.Cls == UnitClass.Digit)
                    {
                        Node child;
                        if (state.Node.Children.TryGetValue(unit.Ch, out child))
                            stack.Push((state.Next + 1, child, unit.Ch, state.SkippedBreak, state.Next));
                        // Consecutive doubles collapse with their single form ("ㅅㅅㅂ" -> ㅅㅂ).
                        if (unit.Ch == state.First)
                            stack.Push((state.Next + 1, state.Node, state.First, state.SkippedBreak, state.Next));
                    }
                    // Digits reach this branch too, so a digit can either continue the word or be
                    // skipped; letters are never skipped, so an unmatched letter ends the path.
                    if (unit.Cls != UnitClass.Letter)
                    {
                        bool breakUnit = unit.Cls == UnitClass.Space || unit.Cls == UnitClass.Punct;
                        stack.Push((state.Next + 1, state.Node, state.First,
                                    state.SkippedBreak | breakUnit, state.LastWord));
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// A match that skipped a space or punctuation must start at the first letter of a token. A
        /// short all-ASCII word must not be flanked by ASCII letters, so "ass" would be refused
        /// inside "class". A word ending in a vowel is refused when the next unit is a final
        /// consonant, because that unit belongs to the same syllable.
        /// </summary>
        private static bool Accepts(IList<Unit> units, int start, int end, Node node, bool skippedBreak)
        {
            if (skippedBreak && !units[start].WordStart) return false;
            if (node.ShortLatin)
            {
                if (start > 0 && IsLatinLetter(units[start - 1].Ch)) return false;
                if (end + 1 < units.Count && IsLatinLetter(units[end + 1].Ch)) return false;
            }
            if (node.EndsWithVowel && end + 1 < units.Count
                && IsFinalConsonant(char.ConvertToUtf32(units[end + 1].Ch, 0)))
                return false;
            return true;
        }

        /// <summary>
        /// Finds each occurrence of each allow phrase in the sequence of letter and digit units,
        /// ignoring any other units between them; unlike FindCandidates, repeats are not collapsed.
        /// Each span runs from the unit index of the phrase's first character to that of its last
        /// and carries the rule's exempt set.
        /// </summary>
        private List<Span> AllowedSpans(IList<Unit> units)
        {
            var positions = new List<int>();
            for (int i = 0; i < units.Count; i++)
            {
                if (units[i].Cls == UnitClass.Letter || units[i].Cls == UnitClass.Digit)
                    positions.Add(i);
            }

            var result = new List<Span>();
            for (int rule = 0; rule < allowRules.Count; rule++)
            {
                var phrase = allowRules[rule].Phrase;
                for (int start = 0; start + phrase.Count <= positions.Count; start++)
                {
                    bool match = true;
                    for (int i = 0; i < phrase.Count && match; i++)
                        match = units[positions[start + i]].Ch == phrase[i];
                    if (!match) continue;
                    result.Add(new Span
                    {
                        Start = positions[start],
                        End = positions[start + phrase.Count - 1],
                        Exempt = allowRules[rule].Exempt,
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Surrogate pairs are first joined into code points; then each code point is decomposed
        /// and lowercased, and each resulting character becomes a classified unit. WordStart marks
        /// the first letter since the text start or the last space or punctuation; digits, emotive
        /// units and marks neither start nor end a word.
        /// </summary>
        private static List<Unit> ToChatUnits(string text)
        {
            var codePoints = new List<int>(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsSurrogatePair(text, i))
                {
                    codePoints.Add(char.ConvertToUtf32(text, i));
                    i++;
                }
                else codePoints.Add(text[i]);
            }

            var units = new List<Unit>(codePoints.Count);
            bool insideWord = false;
            for (int ci = 0; ci < codePoints.Count; ci++)
            {
                int codePoint = codePoints[ci];
                // The emotive test looks at the raw code point and its neighbours, and every
                // character that code point decomposes into gets the same flag.
                bool emotive = IsCompatibilityEmotiveJamo(codePoint)
                               || IsStandaloneConjoiningEmotive(codePoints, ci);
                // A lone surrogate half is kept as it is and not normalized.
                string normalized = (codePoint >= 0xD800 && codePoint <= 0xDFFF
                    ? CodePointToString(codePoint)
                    : CodePointToString(codePoint).Normalize(NormalizationForm.FormKD)).ToLowerInvariant();
                for (int i = 0; i < normalized.Length; i++)
                {
                    string character;
                    if (char.IsSurrogatePair(normalized, i))
                        character = normalized.Substring(i++, 2);
                    else
                        character = normalized[i].ToString();

                    var cls = emotive ? UnitClass.Emotive : Classify(character);
                    if (cls == UnitClass.Space || cls == UnitClass.Punct) insideWord = false;
                    bool wordStart = cls == UnitClass.Letter && !insideWord;
                    if (cls == UnitClass.Letter) insideWord = true;
                    units.Add(new Unit { Ch = character, Cls = cls, WordStart = wordStart });
                }
            }
            return units;
        }

        /// <summary>
        /// Keeps only letter and digit characters of the folded word, so spaces, punctuation and
        /// laughter jamo in a list entry are dropped.
        /// </summary>
        private static List<string> ToChatWord(string word)
        {
            var result = new List<string>();
            foreach (var unit in ToChatUnits(word))
            {
                if (unit.Cls == UnitClass.Letter || unit.Cls == UnitClass.Digit)
                    result.Add(unit.Ch);
            }
            return result;
        }

        /// <summary>
        /// Lone surrogate values are rejected by ConvertFromUtf32, so they become a single char
        /// instead.
        /// </summary>
        private static string CodePointToString(int codePoint)
        {
            if (codePoint >= 0xD800 && codePoint <= 0xDFFF)
                return ((char)codePoint).ToString();
            return char.ConvertFromUtf32(codePoint);
        }

        /// <summary>
        /// Letters and numbers are picked by Unicode category first. Then the whitespace set below
        /// maps to Space, combining marks and format characters to Ignore, and everything else,
        /// symbols and emoji included, to Punct, which breaks words.
        /// </summary>
        private static UnitClass Classify(string ch)
        {
            switch (CharUnicodeInfo.GetUnicodeCategory(ch, 0))
            {
                case UnicodeCategory.UppercaseLetter:
                case UnicodeCategory.LowercaseLetter:
                case UnicodeCategory.TitlecaseLetter:
                case UnicodeCategory.ModifierLetter:
                case UnicodeCategory.OtherLetter:
                    return UnitClass.Letter;
                case UnicodeCategory.DecimalDigitNumber:
                case UnicodeCategory.LetterNumber:
                case UnicodeCategory.OtherNumber:
                    return UnitClass.Digit;
            }

            if (ch.Length == 1 && IsJavaScriptWhiteSpace(ch[0])) return UnitClass.Space;
            var category = CharUnicodeInfo.GetUnicodeCategory(ch, 0);
            if (category == UnicodeCategory.NonSpacingMark
                || category == UnicodeCategory.SpacingCombiningMark
                || category == UnicodeCategory.EnclosingMark
                || category == UnicodeCategory.Format)
                return UnitClass.Ignore;
            return UnitClass.Punct;
        }

        /// <summary>
        /// Tab through carriage return, space, no-break spaces, U+2000–U+200A, the line and
        /// paragraph separators, ideographic space and U+FEFF.
        /// </summary>
        private static bool IsJavaScriptWhiteSpace(char c)
        {
            switch ((int)c)
            {
                case 0x0009: case 0x000A: case 0x000B: case 0x000C: case 0x000D:
                case 0x0020: case 0x00A0: case 0x1680:
                case 0x2028: case 0x2029: case 0x202F: case 0x205F: case 0x3000: case 0xFEFF:
                    return true;
                default:
                    return c >= 0x2000 && c <= 0x200A;
            }
        }

        /// <summary>
        /// A single lowercase ASCII letter only; the text is already lowercased, and NFKD has
        /// turned full-width forms into ASCII.
        /// </summary>
        private static bool IsLatinLetter(string ch)
        {
            return ch.Length == 1 && ch[0] >= 'a' && ch[0] <= 'z';
        }

        /// <summary>
        /// Compatibility ㅋ, ㅎ, ㅠ and ㅜ are always emotive, so they never match and never break a
        /// word.
        /// </summary>
        private static bool IsCompatibilityEmotiveJamo(int codePoint)
        {
            return codePoint == 0x314B /* ㅋ */ || codePoint == 0x314E /* ㅎ */
                || codePoint == 0x3160 /* ㅠ */ || codePoint == 0x315C /* ㅜ */;
        }

        /// <summary>
        /// Modern conjoining jamo ranges for initial consonants, vowels and final consonants, as
        /// NFKD produces from Hangul syllables.
        /// </summary>
        private static bool IsLeadingConsonant(int codePoint)
        {
            return codePoint >= 0x1100 && codePoint <= 0x1112;
        }
        private static bool IsMedialVowel(int codePoint)
        {
            return codePoint >= 0x1161 && codePoint <= 0x1175;
        }
        private static bool IsFinalConsonant(int codePoint)
        {
            return codePoint >= 0x11A8 && codePoint <= 0x11C2;
        }

        /// <summary>
        /// Conjoining ㅋ or ㅎ typed directly count as emotive unless a vowel follows, and ㅠ or ㅜ
        /// unless an initial consonant precedes, so jamo that form a syllable stay letters.
        /// </summary>
        private static bool IsStandaloneConjoiningEmotive(IList<int> codePoints, int index)
        {
            int codePoint = codePoints[index];
            if (codePoint == 0x110F /* ㅋ */ || codePoint == 0x1112 /* ㅎ */)
                return index + 1 >= codePoints.Count || !IsMedialVowel(codePoints[index + 1]);
            return (codePoint == 0x1172 /* ㅠ */ || codePoint == 0x116E /* ㅜ */)
                && (index == 0 || !IsLeadingConsonant(codePoints[index - 1]));
        }

        /// <summary>
        /// Letter and Digit can be part of a word; Space and Punct break words; Emotive and Ignore
        /// are skipped without a break.
        /// </summary>
        private enum UnitClass
        {
            Letter,
            Digit,
            Space,
            Punct,
            Emotive,
            Ignore,
        }

        /// <summary>
        /// Ch is one folded character, either a single char or a surrogate pair.
        /// </summary>
        private struct Unit
        {
            public string Ch;
            public UnitClass Cls;
            public bool WordStart;
        }

        /// <summary>
        /// Start and End are inclusive unit indices in the text.
        /// </summary>
        private struct Candidate
        {
            public string Word;
            public int Start;
            public int End;
        }

        /// <summary>
        /// Word is the folded word ending here, null on inner nodes; the two flags are set by Add
        /// and read by Accepts.
        /// </summary>
        private sealed class Node
        {
            public string Word;
            public bool ShortLatin;
            public bool EndsWithVowel;
            public readonly Dictionary<string, Node> Children = new Dictionary<string, Node>();
        }

        private sealed class AllowRule
        {
            public List<string> Phrase;
            public HashSet<string> Exempt;
        }

        /// <summary>
        /// Inclusive unit range of one allow phrase occurrence, with the words it may excuse.
        /// </summary>
        private struct Span
        {
            public int Start;
            public int End;
            public HashSet<string> Exempt;
        }
    }
}
