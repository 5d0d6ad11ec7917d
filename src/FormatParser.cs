/*
 * Rewrites passage text that mixes macros such as (if:), (set:) and (print:) with bracketed game
 * tags into display text with rich-text tags, and reads and updates a shared Hashtable of story
 * variables along the way. ParsePassageText drives the work: it finds the earliest unhandled macro
 * or tag, hands it to the matching Parse method, which edits both the text and the variables, and
 * then calls itself again until none is left or certain tags end the pass early. Bracket tags it
 * has handled stay in the text with an "x" after their "[", so the search no longer matches them.
 * Expressions and conditions resolve their operands through GetVariableValue, and hooks are
 * delimited by FindTagEndIndex's bracket counting. The remaining methods split passages into
 * segments, pull links out, turn markers into bold, italic and superscript tags, and read effect
 * parameters from tags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using System.Linq;
using OrbCreationExtensions;

/// <summary>
/// Every member is static and the class holds no fields besides constants, so all story state lives
/// in the variables Hashtable that callers pass in.
/// </summary>
public class FormatParser
{
    /// <summary>
    /// ParseBattle multiplies the ally leader skill by TraitWeight and the ally retinue count by
    /// HealthWeight, and multiplies both side totals by MoraleWeight.
    /// </summary>
    public const float MoraleWeight = .1f;
    public const float TraitWeight = 20f;
    public const float HealthWeight = 10f;
        /// <summary>
        /// Handles one macro or tag per call and then recurses, returning the rewritten text and
        /// the position where the pass stopped. The index argument is not where searching begins,
        /// because the regex scans from position 0 every time. This relies on each handler removing
        /// its macro or inserting an "x" after the tag's "["; otherwise the same tag would be found
        /// again on the next call. index is used for the end test and to decide whether a gesture
        /// or tap tag stops the pass.
        /// </summary>
        public static PassageTextResult ParsePassageText(string text, int index, Hashtable variables)
        {
            // Base case. It is reached when the default branch sets the position past the end, or
            // when an earlier call resumed at or beyond the last character.
            if (index > text.Length - 1)
            {
                return new PassageTextResult { text = RemoveEmptyMultilines(text), endIndex = text.Length - 1 };
            }

            // Finds the earliest unhandled macro, tag or comment start anywhere in the text. If
            // there is none, Value is empty and the default case ends the recursion.
            Match nextMatch = Regex.Match(text,
                @"\(if:|\(set:|\(put:|\(print:|\(inline:|\(#|\(color:|\(text-color:|\(size:|\(text-size:|\(font:|\[gesture|\[tap|\[skill|\[trait|\[relation|\[retinue|\[damage|\[test|<!--|\[battle|\[morale");
            int nextMatchIndex = nextMatch.Index;
            switch (nextMatch.Value)
            {
                case "(if:":
                    text = ParseConditional(text, nextMatchIndex, variables);
                    break;
                case "(set:":
                    text = ParseSet(text, nextMatchIndex, variables);
                    break;
                case "(put:":
                    text = ParsePut(text, nextMatchIndex, variables);
                    break;
                case "(print:":
                    text = PrintVar(text, nextMatchIndex, variables);
                    break;
                case "(inline:":
                    text = ParseInlineImage(text, nextMatchIndex);
                    break;
                case "(color:":
                case "(text-color:":
                case "(#":
                    text = ParseColor(text, nextMatchIndex);
                    break;
                case "(size:":
                case "(text-size:":
                    text = ParseSize(text, nextMatchIndex);
                    break;
                case "(font:":
                    text = ParseFont(text, nextMatchIndex);
                    break;
                case "[skill":
                    text = ParseSetSkill(text, nextMatchIndex, variables);
                    break;
                case "[trait":
                    text = ParseSetTrait(text, nextMatchIndex, variables);
                    break;
                // Test, battle and morale tags are replaced by a "[x...: result]" tag plus a
                // message, and the pass then ends with endIndex just past the tag start. Tags
                // after them stay unparsed in this call.
                case "[test":
                    text = ParseTest(text, nextMatchIndex, variables);
                    return new PassageTextResult
                        {text = RemoveEmptyMultilines(text), endIndex = nextMatchIndex + 1};
                case "[battle":
                    text = ParseBattle(text, nextMatchIndex, variables);
                    return new PassageTextResult
                        {text = RemoveEmptyMultilines(text), endIndex = nextMatchIndex + 1};
                case "[morale":
                    text = ParseMorale(text, nextMatchIndex, variables);
                    return new PassageTextResult
                        {text = RemoveEmptyMultilines(text), endIndex = nextMatchIndex + 1};
                case "[damage":
                    text = ParseSetDamage(text, nextMatchIndex, variables);
                    break;
                case "[relation":
                    text = ParseSetRelation(text, nextMatchIndex, variables);
                    break;
                case "[retinue":
                    text = ParseSetRetinue(text, nextMatchIndex, variables);
                    break;
                // A gesture or tap tag interrupts the pass only when it sits past the resume
                // point, or when parsing starts at 0. The "x" insertion makes the next call skip
                // it. If neither holds, the pass goes on past the neutralised tag. The end index
                // counts in the text after its leading whitespace is removed.
                case "[gesture":
                    text = text.Insert(nextMatchIndex + 1, "x");
                    if (nextMatchIndex > index || index == 0)
                    {
                        // Example: if the text starts with 3 whitespace characters and the tag is
                        // at 10, endIndex = 10 + 1 - 3 = 8. In the returned text that is the
                        // inserted "x".
                        return new PassageTextResult
                        {
                            text = RemoveEmptyMultilines(text),
                            endIndex = nextMatchIndex + 1 - (text.Length - RemoveEmptyMultilines(text).Length)
                        };
                    }
                    break;
                case "[tap":
                    text = text.Insert(nextMatchIndex + 1, "x");
                    if (nextMatchIndex > index || index == 0)
                    {
                        return new PassageTextResult
                        {
                            text = RemoveEmptyMultilines(text),
                            endIndex = nextMatchIndex + 1 - (text.Length - RemoveEmptyMultilines(text).Length)
                        };
                    }
                    break;
                // Comments are deleted outright, so nothing inside them is treated as a macro.
                case "<!--":
                    text = ParseComment(text, nextMatchIndex);
                    break;
                default:
                    // No match: moving the position to the end makes the next call hit the base
                    // case.
                    nextMatchIndex = text.Length; 
                    break;
            }

        

            // Because the search restarts at 0, text that a handler inserts, such as the body of a
            // chosen if-hook, is scanned for macros in later calls. Each handled tag adds one
            // level of recursion.
            return ParsePassageText(text, nextMatchIndex + 1, variables);
        }

        /// <summary>
        /// Replaces "(print: name)" with the value's text. Numeric values are floored, so 3.7
        /// prints "3" and -1.5 prints "-2". A bool prints as "True" or "False" because it does not
        /// parse as a number.
        /// </summary>
        public static string PrintVar(string text, int startIndex, Hashtable variables)
        {
            int endTagIndex = text.IndexOf(")", startIndex);
            int textStartIndex = text.IndexOf(":", startIndex) + 1;

            // With no closing ")", the variable name runs up to the last character of the text.
            if (endTagIndex == -1)
            {
                endTagIndex = text.Length - 1;
            }

            string variable = text.Substring(textStartIndex, endTagIndex - textStartIndex);
            string varTag = text.Substring(startIndex, endTagIndex - startIndex + 1);

            // All whitespace is stripped, so "(print: $gold )" looks up "$gold".
            variable = Regex.Replace(variable, @"[\n\r\s]*", string.Empty);

            object data = GetVariableValue(variable, variables);

            float number = 0.0f;

            if (Single.TryParse(data.ToString(), out number))
            {
                return text.Remove(startIndex, varTag.Length).Insert(startIndex, Math.Floor(number).ToString());
            }
            else
            {
                return text.Remove(startIndex, varTag.Length).Insert(startIndex, data.ToString());
            }
        }

        /// <summary>
        /// Handles "(put: value into $list)": it appends the value to the ArrayList stored under
        /// the target name and deletes the macro text. The first ")" ends the macro, and the +5
        /// skips the "(put:" prefix.
        /// </summary>
        public static string ParsePut(string text, int startIndex, Hashtable variables)
        {
            UnityEngine.Debug.Log("Parse Set");

            int index = text.IndexOf(")", startIndex);

            string var = text.Substring(startIndex + 5, index - startIndex - 5);
            var = var.Trim();

            UnityEngine.Debug.Log("(set:" + var);

            // ParsePutVar returns the destination name as Key and the parsed value as Value.
            KeyValuePair<string, object> arrayVar = ParsePutVar(var, variables);

            ArrayList arr;
            // An existing list is reused, otherwise a new one is stored under the name. Repeated
            // puts of the same value add duplicates.
            if (variables.ContainsKey(arrayVar.Key))
            {
                arr = variables.GetArrayList(arrayVar.Key);
            }
            else
            {
                arr = new ArrayList();
                variables.Add(arrayVar.Key, arr);
            }
            arr.Add(arrayVar.Value);

            return text.Remove(startIndex, index - startIndex + 1);
        }

        /// <summary>
        /// Splits at the first " into ". The left side is the value and the right side is the
        /// destination name. Quoted text, a "$" reference, an integer or true/false are accepted in
        /// that order. Any other value, or a missing " into ", throws.
        /// </summary>
        public static KeyValuePair<string, object> ParsePutVar(string var, Hashtable variables)
        {
            Match toMatch = Regex.Match(var, @" into ");

            if (toMatch.Success)
            {
                string key = var.Substring(0, toMatch.Index).Trim();
                string value = var.Substring(toMatch.Index + toMatch.Value.Length,
                    var.Length - toMatch.Index - toMatch.Value.Length).Trim();

                int varIndex = key.IndexOf("$");
                // Text is checked before "$", so a quoted value that contains "$" is kept as
                // literal text without its quotes.
                bool isTextData = Regex.Match(key, @"""|&quot;").Success;

                if (isTextData)
                {
                    return new KeyValuePair<string, object>
                        (value, Regex.Replace(key, @"""|&quot;", string.Empty));
                }

                if (varIndex > -1)
                    return new KeyValuePair<string, object>(value, GetVariableValue(key, variables));

                int number = 0;
                if (Int32.TryParse(key, out number))
                {
                    return new KeyValuePair<string, object>(value, number);
                }

                if (key == "false" || key == "true")
                {
                    return new KeyValuePair<string, object>(value, bool.Parse(key));
                }
            }
            throw new Exception("You can't put variable to nothing.");
        }

        /// <summary>
        /// Deletes from "&lt;!--" through the end of the next "--&gt;". That closing marker must be
        /// present after startIndex.
        /// </summary>
        public static string ParseComment(string text, int startIndex)
        {
            string end = "-->";
            var lastIndex = text.IndexOf(end, startIndex) + end.Length;
            return text.Remove(startIndex, lastIndex - startIndex);
        }

        /// <summary>
        /// Handles "(set: name to value)" and deletes the macro. The assignment itself is done in
        /// ParseSetVar, and the result is stored either as a plain variable or inside a nested map.
        /// </summary>
        public static string ParseSet(string text, int startIndex, Hashtable variables)
        {
            int index = text.IndexOf(")", startIndex);

            // A nested "(random:" closes at the first ")", so the set macro ends at the next one.
            // Example: "(set: $a to (random: 1, 6))" ends at the last ")".
            int randomIndex = text.IndexOf("(random:", startIndex);
            if (randomIndex > -1 && randomIndex < index)
            {
                int firstRandomTailIndex = text.IndexOf(")", randomIndex);
                index = text.IndexOf(")", firstRandomTailIndex + 1);
            }

            // The same skip applies to "(datamap: ...)". The check uses index as already moved by
            // the random step.
            int datamapIndex = text.IndexOf("(datamap:", startIndex);
            if (datamapIndex > -1 && datamapIndex < index)
            {
                int firstDatamapTailIndex = text.IndexOf(")", datamapIndex);
                index = text.IndexOf(")", firstDatamapTailIndex + 1);
            }

            // The +5 skips "(set:". Everything up to the closing ")" is the assignment.
            string var = text.Substring(startIndex + 5, index - startIndex - 5);
            var = var.Trim();

            KeyValuePair<string, object> value = ParseSetVar(var, variables);

            // "$map's field" writes into a nested Hashtable. The map is created if it does not
            // exist yet. "&#39;s" is the HTML-escaped form of the same apostrophe.
            if (Regex.Match(value.Key, @"'s|&#39;s").Success)
            {
                string[] temp = Regex.Split(value.Key, @"'s|&#39;s");
                Hashtable hash = variables.GetHashtable(temp[0].Trim());
                if (hash == null)
                {
                    hash = new Hashtable();
                    variables[temp[0].Trim()] = hash;
                }
                hash[temp[1].Trim()] = value.Value;
            }
            else if (variables.ContainsKey(value.Key))
            {
                // Plain names are overwritten when present and added otherwise, so the variable
                // ends up holding the new value either way.
                variables[value.Key] = value.Value;
            }
            else
            {
                variables.Add(value.Key, value.Value);
            }

            // Removes the whole macro including its closing ")".
            return text.Remove(startIndex, index - startIndex + 1);
        }

        /// <summary>
        /// Splits at the first " to " or "=". The value's form is tested in a fixed order: random,
        /// datamap, quoted text, and/or statement, "*", "/", "+", "-", "$" reference, true/false,
        /// then integer. Anything else throws, and that includes a decimal literal such as "1.5".
        /// </summary>
        public static KeyValuePair<string, object> ParseSetVar(string var, Hashtable variables)
        {
            Match toMatch = Regex.Match(var, @" to |=");

            if (toMatch.Success)
            {
                string key = var.Substring(0, toMatch.Index).Trim();
                string value = var.Substring(toMatch.Index + toMatch.Value.Length,
                    var.Length - toMatch.Index - toMatch.Value.Length).Trim();
                int plusIndex = value.IndexOf("+");
                int minusIndex = value.IndexOf("-");
                int multipleIndex = value.IndexOf("*");
                int divideIndex = value.IndexOf("/");
                int randomIndex = value.IndexOf("(random:");
                int datamapIndex = value.IndexOf("(datamap:");
                int varIndex = value.IndexOf("$");
                bool isTextData = Regex.IsMatch(value, @"""|&quot;");
                bool isStatment = Regex.IsMatch(value, @" or | and ");

                if (randomIndex > -1)
                {
                    string[] range =
                        value.Replace("(random:", string.Empty).Replace(")", string.Empty).Trim().Split(',');

                    // UnityEngine.Random.Range with ints excludes the maximum, so the +1 makes the
                    // range inclusive: "(random: 1, 6)" yields 1 to 6.
                    int randomValue = UnityEngine.Random.Range(Convert.ToInt32(range[0]), Convert.ToInt32(range[1]) + 1);
                    return new KeyValuePair<string, object>(key, randomValue);
                }

                if (datamapIndex > -1)
                {
                    // Entries alternate key, value: "(datamap: "hp", 5, "name", "Ann")" becomes {
                    // hp: 5, name: Ann }. Keys lose their quotes, and values go through
                    // GetVariableValue. The list must hold an even number of comma-separated
                    // entries, and entries cannot contain commas.
                    string[] map =
                        value.Replace("(datamap:", string.Empty).Replace(")", string.Empty).Trim().Split(',');

                    Hashtable dictionary = new Hashtable();
                    for (int i = 0; i < map.Length; i = i + 2)
                    {
                        dictionary.Add(Regex.Replace(map[i], @"""|&quot;", string.Empty).Trim(), GetVariableValue(map[i + 1], variables));
                    }
                    return new KeyValuePair<string, object>(key, dictionary);
                }

                // Quoted text is tested before the arithmetic branches, so a quoted string
                // containing "+" or "-" is stored as text.
                if (isTextData)
                {
                    return new KeyValuePair<string, object>(key, Regex.Replace(value, @"""|&quot;", string.Empty));
                }

                if (isStatment)
                {
                    // An expression with " or " or " and " is stored as the bool that
                    // EvaluateConditional returns.
                    return new KeyValuePair<string, object>(key, EvaluateConditional(value, variables));
                }

                if (multipleIndex > -1)
                {
                    // "it" stands for the target's current value. The lookbehind skips "$it" and
                    // words such as "bit". Example: "$gold to it * 2" with $gold = 10 becomes "10
                    // * 2", which gives 20.
                    if (value.Contains("it"))
                    {
                        value = Regex.Replace(value, @"(?<![$\w])it\b", GetVariableValue(key, variables).ToString());
                    }

                    // Only numbers[0] and numbers[1] are used, so each arithmetic form takes
                    // exactly two operands. Products and quotients are stored as float.
                    string[] numbers = value.Split('*');
                    float multipleValue = Convert.ToSingle(GetVariableValue(numbers[0], variables)) *
                                          Convert.ToSingle(GetVariableValue(numbers[1], variables));

                    return new KeyValuePair<string, object>(key, multipleValue);
                }

                if (divideIndex > -1)
                {
                    if (value.Contains("it"))
                    {
                        value = Regex.Replace(value, @"(?<![$\w])it\b", GetVariableValue(key, variables).ToString());
                    }

                    string[] numbers = value.Split('/');
                    float divideValue = Convert.ToSingle(GetVariableValue(numbers[0], variables)) /
                                        Convert.ToSingle(GetVariableValue(numbers[1], variables));

                    return new KeyValuePair<string, object>(key, divideValue);
                }

                if (plusIndex > -1)
                {
                    if (value.Contains("it"))
                    {
                        value = Regex.Replace(value, @"(?<![$\w])it\b", GetVariableValue(key, variables).ToString());
                    }

                    // Sums and differences go through Convert.ToInt32 and are stored as int.
                    // Example: "$hp to it + 5" with $hp = 3 gives 8.
                    string[] numbers = value.Split('+');
                    int plusValue = Convert.ToInt32(GetVariableValue(numbers[0], variables)) +
                                    Convert.ToInt32(GetVariableValue(numbers[1], variables));
                    return new KeyValuePair<string, object>(key, plusValue);
                }

                if (minusIndex > -1)
                {
                    if (value.Contains("it"))
                    {
                        value = Regex.Replace(value, @"(?<![$\w])it\b", GetVariableValue(key, variables).ToString());
                    }

                    // A leading minus gives an empty left operand, which GetVariableValue turns
                    // into null. Convert.ToInt32(null) is 0, so "$x to -3" stores -3.
                    string[] numbers = value.Split('-');
                    int minusValue = Convert.ToInt32(GetVariableValue(numbers[0], variables)) -
                                     Convert.ToInt32(GetVariableValue(numbers[1], variables));
                    return new KeyValuePair<string, object>(key, minusValue);
                }

                // A value containing "$" stores whatever GetVariableValue returns for that
                // reference. A missing variable yields 0.
                if (varIndex > -1)
                    return new KeyValuePair<string, object>(key, GetVariableValue(value, variables));

                int number = 0;
                if (value == "false" || value == "true")
                {
                    return new KeyValuePair<string, object>(key, bool.Parse(value));
                }

                if (Int32.TryParse(value, out number))
                {
                    return new KeyValuePair<string, object>(key, number);
                }
            }
            throw new Exception("You can't set variable to nothing.");
        }

        /// <summary>
        /// Replaces a whole if/else-if/else chain with the body of the first hook whose condition
        /// holds, or with nothing. Example: "(if: $a is 1)[yes](else:)[no]" with $a = 2 becomes
        /// "no".
        /// </summary>
        public static string ParseConditional(string text, int startIndex, Hashtable variables)
        {
            if (startIndex == -1)
            {
                return text;
            }

            string value = EvaluateConditionals(text, startIndex, variables);
            // FindConditionalEnd returns the last hook's "]". The +1 turns it into an exclusive
            // end so that Remove drops the bracket too.
            int conditionalEndIndex = FindConditionalEnd(text, startIndex + 1) + 1;
            text = text.Remove(startIndex, conditionalEndIndex - startIndex);
            return text.Insert(startIndex, value);
        }

        /// <summary>
        /// Evaluates the condition of the macro at startIndex and returns the body of its hook, or
        /// moves on to the next else in the same chain.
        /// </summary>
        public static string EvaluateConditionals(string text, int startIndex, Hashtable variables)
        {
            // The condition is the text between ":" and the first ")", so it cannot contain ")".
            // For "(else:)" it is empty, and EvaluateConditionalPart treats an empty condition as
            // true.
            int endIndex = text.IndexOf(")", startIndex);
            int conditionalStart = text.IndexOf(":", startIndex);

            string conditional = text.Substring(conditionalStart + 1, endIndex - conditionalStart - 1);
            conditional = conditional.Trim();

            bool executeIf = EvaluateConditional(conditional, variables);

            int subStartIndex = text.IndexOf("[", endIndex);

            if (executeIf)
            {
                // Returns the hook body without its outer brackets. FindTagEndIndex keeps nested
                // brackets inside the body.
                return text.Substring(subStartIndex + 1, FindTagEndIndex(text, endIndex) - subStartIndex - 1);
            }
            else
            {
                int nextElse = FindNextElse(text, endIndex);

                if (nextElse == -1)
                {
                    return string.Empty;
                }
                else
                {
                    // Recursing from the else's position evaluates its condition and hook in the
                    // same way. An else-if works because its text up to ")" is read as the
                    // condition.
                    return EvaluateConditionals(text, nextElse, variables);
                }
            }
        }

        /// <summary>
        /// Follows each else that belongs to the chain and returns the index of the final hook's
        /// closing "]".
        /// </summary>
        public static int FindConditionalEnd(string text, int index)
        {
            int nextElse = FindNextElse(text, index);

            if (nextElse > -1)
            {
                return FindConditionalEnd(text, nextElse + 1);
            }
            else
            {
                return FindTagEndIndex(text, index + 1);
            }
        }

        /// <summary>
        /// Finds the "(else" that continues the chain whose hook starts after startIndex. An "(if:"
        /// appearing before it means the else belongs to a later chain, and -1 is returned.
        /// </summary>
        public static int FindNextElse(string text, int startIndex)
        {
            int tagIndex = FindTagEndIndex(text, startIndex);

            int nextIfIndex = text.IndexOf("(if:", tagIndex);
            int nextElseIndex = text.IndexOf("(else", tagIndex);

            // If there is no else at all, nextElseIndex is -1 and that value is returned. An
            // "(if:" found before the next else also gives -1.
            if (nextIfIndex == -1 || nextIfIndex > nextElseIndex)
            {
                return nextElseIndex;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Joins parts with " and " binding tighter than " or ", so "a and b or c" is true when c is.
        /// Example: in "a or b and c", a true "a" returns true without checking the rest.
        /// </summary>
        public static bool EvaluateConditional(string conditional, Hashtable variables)
        {
            MatchCollection condOperators = Regex.Matches(conditional, @" and | or ");

            if (condOperators.Count == 0)
            {
                return EvaluateConditionalPart(conditional, variables);
            }

            // " and " binds tighter than " or ": result holds the current run of " and " parts,
            // and an " or " returns true once that run is true, then starts a new run.
            bool result = false;

            for (int i = 0; i < condOperators.Count; i++)
            {
                Match match = condOperators[i];

                // The text before the first operator starts the first run. The loop body then
                // checks the part that follows each operator.
                if (i == 0)
                {
                    int endIndex = match.Index - 1;
                    int startIndex = 0;

                    string condition = conditional.Substring(startIndex, endIndex - startIndex + 1);
                    result = EvaluateConditionalPart(condition, variables);
                }

                int end = conditional.Length - 1;
                int start = match.Index + match.Value.Length;

                if (i < condOperators.Count - 1)
                {
                    end = condOperators[i + 1].Index - 1;
                }

                // Each part spans from the end of its operator to just before the next one. In "$a
                // or $b and $c" the part after " or " is "$b".
                string nextCondition = conditional.Substring(start, end - start + 1);

                if (match.Value == " or ")
                {
                    if (result)
                    {
                        return true;
                    }
                    result = EvaluateConditionalPart(nextCondition, variables);
                }
                else if (match.Value == " and ")
                {
                    // Example with $a false, $b true and $c false in "$a or $b and $c": the " or "
                    // sets result to $b, which is true, and the " and " then gives true && false,
                    // which is false. C#'s && skips evaluating the part once result is false.
                    result = result && EvaluateConditionalPart(nextCondition, variables);
                }
            }

            return result;
        }

        /// <summary>
        /// Evaluates a single comparison or bare value. It handles negation, is, greater/less than
        /// (raw or HTML-escaped) and contains.
        /// </summary>
        private static bool EvaluateConditionalPart(string conditional, Hashtable variables)
        {
            // A "!" anywhere, a leading "not " or an inner " not " marks the part as negated. All
            // such markers are removed, and the result is inverted once at the end.
            bool isNegative = Regex.IsMatch(conditional, @"!|^(not) | not ");

            // remove not statements
            if (isNegative)
            {
                conditional = Regex.Replace(conditional, @"!|^(not) | not ", string.Empty);
            }

            // The leftmost operator splits the part into a left side and a right side, and both
            // are trimmed.
            Match comparisionMatch = Regex.Match(conditional, @" is |>|<|&gt;|&lt;| contains ");

            string conditionalLeftSide = string.Empty;
            string conditionalRightSide = string.Empty;

            if (comparisionMatch.Success)
            {
                conditionalLeftSide = conditional.Substring(0, comparisionMatch.Index).Trim();
                conditionalRightSide = conditional.Substring(comparisionMatch.Index + comparisionMatch.Value.Length,
                    conditional.Length - comparisionMatch.Index - comparisionMatch.Value.Length).Trim();
            }

            bool result = false;

            // object.Equals compares the boxed values including their type, so an int 3 and a
            // float 3 (for example from "6 / 2") are not equal.
            if (comparisionMatch.Value == " is ")
            {
                object leftValue = GetVariableValue(conditionalLeftSide, variables);
                object rightValue = GetVariableValue(conditionalRightSide, variables);

                // GetVariableValue returns null for an operand it cannot parse, such as a bare
                // word. That operand is compared as false.
                if (leftValue == null)
                    leftValue = false;

                if (rightValue == null)
                    rightValue = false;

                result = leftValue.Equals(rightValue);
            }
            else if (comparisionMatch.Value == ">" || comparisionMatch.Value == "&gt;")
            {
                // Both sides go through Convert.ToInt32, so float values are rounded to whole
                // numbers before the comparison.
                result = Convert.ToInt32(GetVariableValue(conditionalLeftSide, variables)) >
                         Convert.ToInt32(GetVariableValue(conditionalRightSide, variables));
            }
            else if (comparisionMatch.Value == "<" || comparisionMatch.Value == "&lt;")
            {
                result = Convert.ToInt32(GetVariableValue(conditionalLeftSide, variables)) <
                         Convert.ToInt32(GetVariableValue(conditionalRightSide, variables));
            }
            else if (conditional.Trim() == string.Empty)
            {
                // An empty condition is true. This is what makes "(else:)" take its hook.
                result = true;
            }
            else if (comparisionMatch.Value == "!" || comparisionMatch.Value == "not")
            {
                result =
                    !Convert.ToBoolean(GetVariableValue(conditional.Replace("!", string.Empty).Replace(" not ", string.Empty), variables));
            }
            else if (comparisionMatch.Value == " contains ")
            {
                // The left side is looked up directly as a map name. The right side is resolved
                // and checked against the map's keys, and a missing map gives false.
                Hashtable subHashTable = variables.GetHashtable(conditionalLeftSide);

                if (subHashTable == null)
                {
                    result = false;
                }
                else
                {
                    result = subHashTable.ContainsKey(GetVariableValue(conditionalRightSide, variables));
                }
            }
            else
            {
                // A bare value is converted to bool. Nonzero numbers are true, and a missing "$"
                // variable resolves to 0 and so gives false.
                result = Convert.ToBoolean(GetVariableValue(conditional, variables));
            }

            if (isNegative)
            {
                return !result;
            }
            else
            {
                return result;
            }
        }
        /// <summary>
        /// Resolves an operand after trimming it. A quoted literal is checked first, then "name's
        /// field", then "(random: a, b)", then a "$" variable, then true/false, int and float. It
        /// returns null when nothing matches.
        /// </summary>
        public static object GetVariableValue(string var, Hashtable variables)
        {
            var = var.Trim();

            // Only plain double quotes are removed here, and all of them go, not just the outer
            // pair.
            if (var.Contains("\""))
            {
                return var.Replace("\"", string.Empty);
            }

            if (Regex.Match(var, @"'s|&#39;s").Success)
            {
                // Splits "$map's field" into the map name and the field. A missing map logs a
                // warning and resolves to 0.
                string[] temp = Regex.Split(var, @"'s|&#39;s");
                Hashtable hash = variables.GetHashtable(temp[0].Trim());
                if (hash == null)
                {
                    UnityEngine.Debug.LogWarning(var + " : doesn't exist in variables. Please check it.");
                    return 0;
                }
                else
                {
                    return hash.GetValue(temp[1].Trim());
                }
            }

            // This form is recognised only with a space after "random:", and both bounds are
            // inclusive.
            if (var.Contains("(random: "))
            {
                string[] range =
                    var.Replace("(random:", string.Empty).Replace(")", string.Empty).Trim().Split(',');

                int randomValue = UnityEngine.Random.Range(Convert.ToInt32(range[0]), Convert.ToInt32(range[1]) + 1);
                return randomValue;
            }

            int variableIndex = var.IndexOf("$");

            if (variableIndex > -1)
            {
                // The whole trimmed operand must be a key. A missing variable logs a warning and
                // resolves to 0, not null.
                if (!variables.ContainsKey(var))
                {
                    UnityEngine.Debug.LogWarning(var + " : doesn't exist in variables. Please check it.");
                    return 0;
                }

                return variables.GetValue(var);
            }

            float number = 0.0f;
            int integer = 0;

            if (var == "false" || var == "true")
            {
                return bool.Parse(var);
            }

            // Integers are tried before floats, so "5" becomes an int and "5.5" becomes a float.
            if (Int32.TryParse(var, out integer))
            {
                return integer;
            }
            else if (Single.TryParse(var, out number))
            {
                return number;
            }
            return null;
        }

        /// <summary>
        /// Extracts every "[[...]]" link into a PassageLink and removes it from the text. The
        /// result carries both the links and the remaining text.
        /// </summary>
        public static PassageLinksResult ParsePassageLinks(string text)
        {
            List<PassageLink> links = new List<PassageLink>();

            int startIndex = text.IndexOf("[[", 0);

            // A passage without links gets a single link whose text is "[[Game Over->gameover]]".
            if (startIndex == -1)
            {
                links.Add(new PassageLink("[[Game Over->gameover]]"));
                return new PassageLinksResult(links, text);
            }

            int endIndex = text.IndexOf("]]", startIndex);

            // Each link is cut out before the next search, so searching again from 0 finds the
            // next one. A "]]" must follow each "[[".
            while (startIndex > -1)
            {
                string linkText = text.Substring(startIndex, endIndex - startIndex + 2);
                links.Add(new PassageLink(linkText));

                text = text.Remove(startIndex, endIndex - startIndex + 2);

                startIndex = text.IndexOf("[[", 0);
                if (startIndex > -1)
                {
                    endIndex = text.IndexOf("]]", startIndex);
                }
            }

            return new PassageLinksResult(links, text);
        }

        /// <summary>
        /// Splits text into plain runs and bracketed tags, trims each piece and drops empty ones.
        /// Example: "a [b [c] d] e" gives "a", "[b [c] d]" and "e".
        /// </summary>
        public static List<string> SplitPassageText(string text)
        {
            List<string> splitedText = new List<string>();

            MatchCollection tagMatches = Regex.Matches(text, @"\[");

            if (tagMatches.Count == 0)
            {
                splitedText.Add(text);
                return splitedText;
            }

            var trim = new[] { '\n', ' ', '\t', '\r' };

            int nextStartIndex = 0;

            foreach (Match match in tagMatches)
            {
                // Brackets inside a segment that has already been taken are skipped.
                if (match.Index < nextStartIndex)
                {
                    continue;
                }

                int endIndex = text.IndexOf("]", match.Index);

                var anotherLeftBracketMatch = match.NextMatch();

                // If another "[" opens before the first "]", the segment extends to the following
                // "]". This covers one level of nesting.
                if (anotherLeftBracketMatch.Success && anotherLeftBracketMatch.Index < endIndex)
                {
                    endIndex = text.IndexOf("]", endIndex + 1);
                }

                string simpleText = string.Empty;

                if (match.Index > nextStartIndex)
                {
                    simpleText = text.Substring(nextStartIndex, match.Index - nextStartIndex).Trim(trim);
                    if (!string.IsNullOrEmpty(simpleText))
                    {
                        splitedText.Add(simpleText);
                    }
                }

                nextStartIndex = endIndex + 1;

                simpleText = text.Substring(match.Index, nextStartIndex - match.Index).Trim(trim);
                if (!string.IsNullOrEmpty(simpleText))
                {
                    splitedText.Add(simpleText);
                }
            }

            if (nextStartIndex < text.Length)
            {
                string simpleText = text.Substring(nextStartIndex, text.Length - nextStartIndex).Trim(trim);
                if (!string.IsNullOrEmpty(simpleText))
                {
                    splitedText.Add(simpleText);
                }
            }

            return splitedText;
        }

        /// <summary>
        /// Without the Multiline option "^" anchors only at the start of the string. The group can
        /// also match empty, so all leading whitespace is removed: "\n\n  Hi" becomes "Hi".
        /// </summary>
        public static string RemoveEmptyMultilines(string text)
        {
            return Regex.Replace(text, @"^(\s*){3,}", string.Empty);
        }

        public static string ParseImageNameFromTag(string text, string matchValue)
        {
            // Removes every occurrence of matchValue, then brackets and quotes, and returns the
            // rest trimmed and in lower case.
            return Regex.Replace(text.Replace(matchValue, string.Empty), @"\]|\[|""|&quot;", string.Empty).Trim()
                .ToLower();
        }

        /// <summary>
        /// Handles "[relation name delta]". It adjusts the "value" entry of the "$relation_name"
        /// map, which must already exist, and keeps the result between 0 and the maximum. It also
        /// sets "sighted" and neutralises the tag with an "x".
        /// </summary>
        public static string ParseSetRelation(string text, int startIndex, Hashtable variables)
        {
            int end = text.IndexOf("]", startIndex);

            string temp = text.Substring(startIndex, end - startIndex);
            var split = temp.Split(' ');

            string relationVar = "$relation_" + split[1];
            int value = Convert.ToInt32(split[2]);

            Hashtable relation = variables.GetHashtable(relationVar);

            int current = relation.GetInt("value");

            // The maximum is 15 when no RelationController instance exists. Examples with max 15:
            // 12 + 5 stores 15, and 2 - 5 stores 0.
            int max = RelationController.instance != null ? RelationController.instance.maxRelation : 15;
            if (current + value > max)
                relation["value"] = max;
            else if (current + value < 0)
                relation["value"] = 0;
            else
                relation["value"] = current + value;
            relation["sighted"] = true;

            text = text.Insert(startIndex + 1, "x");

            return text;
        }

        /// <summary>
        /// Handles "[damage name amount]" by subtracting the amount from "$planehp_name" and then
        /// neutralising the tag.
        /// </summary>
        public static string ParseSetDamage(string text, int startIndex, Hashtable variables)
        {
            int end = text.IndexOf("]", startIndex);

            string temp = text.Substring(startIndex, end - startIndex);
            var split = temp.Split(' ');
            variables["$planehp_" + split[1]] = variables.GetInt("$planehp_" + split[1]) - Convert.ToInt32(split[2]);

            text = text.Insert(startIndex + 1, "x");

            return text;
        }

        /// <summary>
        /// Handles "[skill name delta]" by adding the delta to "$skill_name" and then neutralising
        /// the tag.
        /// </summary>
        public static string ParseSetSkill(string text, int startIndex, Hashtable variables)
        {
            int end = text.IndexOf("]", startIndex);

            string temp = text.Substring(startIndex, end - startIndex);
            var split = temp.Split(' ');
            variables["$skill_" + split[1]] = variables.GetInt("$skill_" + split[1]) + Convert.ToInt32(split[2]);

            text = text.Insert(startIndex + 1, "x");

            return text;
        }

        /// <summary>
        /// Handles "[retinue key delta]" by adding the delta to that key in the "$retinue" map,
        /// which must already exist.
        /// </summary>
        public static string ParseSetRetinue(string text, int startIndex, Hashtable variables)
        {
            int end = text.IndexOf("]", startIndex);

            string temp = text.Substring(startIndex, end - startIndex);
            var split = temp.Split(' ');

            string retinueKey = split[1];
            Hashtable retinueVar = variables.GetHashtable("$retinue");
            int retinue = retinueVar.GetInt(retinueKey);
            int value = Convert.ToInt32(split[2]);

            retinueVar[retinueKey] = retinue + value;

            text = text.Insert(startIndex + 1, "x");

            return text;
        }

        /// <summary>
        /// Handles "[trait name delta]" by adding the delta to "$trait_name". It then ranks all
        /// traits and stores the ranking for ParseTest.
        /// </summary>
        public static string ParseSetTrait(string text, int startIndex, Hashtable variables)
        {
            int end = text.IndexOf("]", startIndex);

            string temp = text.Substring(startIndex, end - startIndex);
            var split = temp.Split(' ');

            variables["$trait_" + split[1]] = variables.GetInt("$trait_" + split[1]) + Convert.ToInt32(split[2]);

            var traits = new List<KeyValuePair<string, int>>();

            foreach (string key in variables.Keys)
            {
                // Requiring exactly one underscore keeps keys such as "$trait_brave_name" out of
                // the ranking. It also means trait names that contain an underscore are never
                // ranked.
                if (key.Contains("$trait_") && key.Split('_').Length == 2)
                {
                    traits.Add(new KeyValuePair<string, int>(key, variables.GetInt(key)));
                }
            }

            // Sorted from highest to lowest value. Ties between equal values are ordered by name.
            traits.Sort((traitA, traitB) =>
            {
                if (traitA.Value > traitB.Value)
                    return -1;

                if (traitA.Value < traitB.Value)
                    return 1;

                // It doesn't really matters, however I added it to avoid If all we know is that two elements don't compare (result is 0), 
                // it is not correct to conclude that those elements are equivalent (should be placed consecutively in a sorted sequence). 
                // For example this happens if we sort companies by "country" only, if many companies are from same country 
                // we cant say that they all are equivalent since we consider only country and these companies may vary in other fields

                if (traitA.Key == traitB.Key)
                    return 0;

                return string.CompareOrdinal(traitA.Key, traitB.Key);
            });

            for (int i = 0; i < traits.Count; i++)
            {
                // Rank i is also published as "$traits_sorted_i" holding the trait's key. Keys
                // from earlier rankings are never removed.
                variables["$traits_sorted_" + i] = traits[i].Key;
            }

            variables["$traits_sorted"] = traits;


            text = text.Insert(startIndex + 1, "x");

            return text;
        }

        /// <summary>
        /// Handles "[test difficulty trait...]". It needs "$traits_sorted" to have been set by an
        /// earlier ParseSetTrait. Each tested trait scores +1 when it ranks high enough for the
        /// difficulty and -1 otherwise, and a total of 0 or more counts as success.
        /// </summary>
        public static string ParseTest(string text, int startIndex, Hashtable variables)
        {
            int end = text.IndexOf("]", startIndex);

            string temp = text.Substring(startIndex, end - startIndex);
            var split = temp.Split(' ');

            List<KeyValuePair<string, int>> traits = (List<KeyValuePair<string, int>>) variables["$traits_sorted"];

            // The difficulty is divided by 3 and scaled by the number of ranked traits. With
            // difficulty 3 and 5 traits the threshold is floor(1 * 5) = 5.
            float difficulty = Convert.ToSingle(GetVariableValue(split[1], variables)) / 3;
            float index = Mathf.Floor(difficulty * traits.Count);
            int traitScore = 0;

            for (int i = 2; i < split.Length; i++)
            {
                string testTrait = split[i];
                // relevantTraitIndex ends as the count minus the trait's rank, or as 0 when the
                // trait is not ranked.
                int relevantTraitIndex = traits.Count;
                for (int j = 0; j < traits.Count; j++)
                {
                    if (traits[j].Key == "$trait_" + testTrait)
                    {
                        break;
                    }

                    relevantTraitIndex--;
                }

                // Example with 5 traits and a threshold of 5: the top trait gives 5 - 0 - 5 = 0
                // and scores +1, while the second gives 4 - 5 = -1 and scores -1.
                int remainTrait = relevantTraitIndex - (int) index;

                if (remainTrait >= 0)
                {
                    traitScore++;
                }
                else
                {
                    traitScore--;
                }
            }

            string resultMessage = string.Empty;
            if (traitScore >= 0)
            {
                // The message always names the first tested trait, read from "$trait_first_name".
                // The "//" markers become italics in ReplaceItalicTags.
                resultMessage = "//Your " + variables.GetString("$trait_" + split[2] + "_name") +
                                " was successful!//";
                variables["$is_test_successful"] = true;
            }
            else
            {
                resultMessage = "//Your " + variables.GetString("$trait_" + split[2] + "_name") + " failed you!//";
                variables["$is_test_successful"] = false;
            }

            // dice_roll_data records the first tested trait, whereas battle and morale tags store
            // a fixed word there.
            variables["dice_roll_data"] = split[2];

            // The tag is replaced by "[xtest:True]" or "[xtest:False]" followed by the message.
            text = text.Remove(startIndex, end - startIndex + 1);
            text = text.Insert(startIndex,
                "[xtest:" + variables["$is_test_successful"] + "]" + resultMessage);

            return text;
        }


    /// <summary>
    /// Handles "[battle a, b, c, d, e, f]" with six comma-separated operands. In order they are
    /// ally leader skill, ally leader trait, troop count, retinue count, morale and enemy leader
    /// skill.
    /// </summary>
    public static string ParseBattle(string text, int startIndex, Hashtable variables)
    {
        int end = text.IndexOf("]", startIndex);

        string temp = text.Substring(startIndex, end - startIndex);

        var split = temp.Replace("[battle ", string.Empty).Split(',');


        float allyLeaderSkill = Convert.ToSingle(GetVariableValue(split[0].Trim(), variables));
        float allyLeaderTrait = Convert.ToSingle(GetVariableValue(split[1].Trim(), variables));
        float allyTroopQuantity = Convert.ToSingle(GetVariableValue(split[2].Trim(), variables));
        float allyRetinueQuantity = Convert.ToSingle(GetVariableValue(split[3].Trim(), variables));
        float allyMorale = Convert.ToSingle(GetVariableValue(split[4].Trim(), variables));
        float enemyLeaderSkill = Convert.ToSingle(GetVariableValue(split[5].Trim(), variables));

        // Example with operands 2, 3, 5, 1, 4 and 10: ally = (2*20 + 1*10 + 3) * 5 * 0.1 = 26.5
        // and enemy = 10 * 4 * 0.1 = 4.
        float allyResult = (allyLeaderSkill * TraitWeight + allyRetinueQuantity * HealthWeight + allyLeaderTrait) * allyTroopQuantity * MoraleWeight;
        float enemyResult = enemyLeaderSkill * allyMorale * MoraleWeight;
        // With a gap of 22.5 the loser value is about 1 - 0.225 = 0.775 and the winner value about
        // 1 - 0.1125 = 0.8875. A gap larger than 100 makes the loser value negative.
        variables["$battle_result_loser"] = 1 - Math.Abs(allyResult - enemyResult) * 0.01f;
        variables["$battle_result_winner"] = 1 - Math.Abs(allyResult - enemyResult) * 0.01f * 0.5f;

        string resultMessage = string.Empty;
        // A tie counts as a victory.
        if (allyResult >= enemyResult)
        {
            resultMessage = "//You were victorious in the skirmish!//";
            variables["$is_test_successful"] = true;
        }
        else
        {
            resultMessage = "//You were defeated in the skirmish.//";
            variables["$is_test_successful"] = false;
        }


        text = text.Remove(startIndex, end - startIndex + 1);
        // The tag becomes "[xbattle:gap]" followed by the message, where gap is ally minus enemy
        // (22.5 in the example above).
        text = text.Insert(startIndex,
            "[xbattle:" + (allyResult - enemyResult) + "]" + resultMessage);
        UnityEngine.Debug.Log(text);
        variables["dice_roll_data"] = "battle";
 
        return text;
    }

    /// <summary>
    /// Handles "[morale enemy, ally]". The test succeeds when the second operand is at least the
    /// first, and the tag is replaced by "[xmorale:True]" or "[xmorale:False]" plus a message.
    /// </summary>
    public static string ParseMorale(string text, int startIndex, Hashtable variables)
    {
        int end = text.IndexOf("]", startIndex);

        string temp = text.Substring(startIndex, end - startIndex);

        var split = temp.Replace("[morale ", string.Empty).Split(',');

        float enemyMorale = Convert.ToSingle(GetVariableValue(split[0].Trim(), variables));
        float allyMorale = Convert.ToSingle(GetVariableValue(split[1].Trim(), variables));

        string resultMessage = string.Empty;
        if (allyMorale >= enemyMorale)
        {
            resultMessage = "//Your retinue morale is high!//";
            variables["$is_test_successful"] = true;
        }
        else
        {
            resultMessage = "//Your retinue morale is low!//";
            variables["$is_test_successful"] = false;
        }

        text = text.Remove(startIndex, end - startIndex + 1);
        text = text.Insert(startIndex,
            "[xmorale:" + variables.GetBool("$is_test_successful") + "]" + resultMessage);
        variables["dice_roll_data"] = "morale";
        
        return text;
    }

        public static RelationVariable ParseRelationFromTag(string text, string matchValue)
        {
            // After matchValue and the brackets are removed, the first space-separated word is the
            // name and the second is an integer.
            matchValue = Regex.Replace(text.Replace(matchValue, string.Empty), @"\]|\[", string.Empty).Trim();

            // The pattern is greedy, so the name runs from the first quote mark to the last.
            string strName = Regex.Match(matchValue, @"(""|&quot;){1}.*(""|&quot;){1}").Value;
            string name = Regex.Replace(strName, @"""|&quot;", string.Empty);
            string[] split = matchValue.Split(' ');

            return new RelationVariable(split[0], Convert.ToInt32(split[1]), name);
        }

        public static DamageVariable ParseDamageFromTag(string text, string matchValue)
        {
            // Reads the name and integer amount from a damage tag in the same way.
            matchValue = Regex.Replace(text.Replace(matchValue, string.Empty), @"\]|\[", string.Empty).Trim();

            string[] split = matchValue.Split(' ');

            return new DamageVariable(split[0], Convert.ToInt32(split[1]));
        }

        public static RetinueVariable ParseRetinueFromTag(string text, string matchValue)
        {
            // Reads the key and integer amount from a retinue tag.
            matchValue = Regex.Replace(text.Replace(matchValue, string.Empty), @"\]|\[", string.Empty).Trim();

            string[] split = matchValue.Split(' ');

            return new RetinueVariable(split[0], Convert.ToInt32(split[1]));
        }

        public static TraitVariable ParseTraitFromTag(string text, string matchValue)
        {
            // Reads the name and integer amount from a trait tag.
            matchValue = Regex.Replace(text.Replace(matchValue, string.Empty), @"\]|\[", string.Empty).Trim();

            string[] split = matchValue.Split(' ');

            return new TraitVariable(split[0], Convert.ToInt32(split[1]));
        }

        public static SkillVariable ParseSkillFromTag(string text, string matchValue)
        {
            // Reads the name and integer amount from a skill tag.
            matchValue = Regex.Replace(text.Replace(matchValue, string.Empty), @"\]|\[", string.Empty).Trim();

            string[] split = matchValue.Split(' ');

            return new SkillVariable(split[0], Convert.ToInt32(split[1]));
        }

        /// <summary>
        /// "(inline: coin)" becomes the sprite tag "&lt;sprite=coin&gt;". All spaces are removed,
        /// and the macro ends at the first ")".
        /// </summary>
        public static string ParseInlineImage(string text, int index)
        {
            string image = text.Substring(index, text.IndexOf(")", index) + 1 - index).Replace("(inline:", "<sprite=")
                .Replace(")", ">").Replace(" ", string.Empty);
            text = text.Remove(index, text.IndexOf(")", index) + 1 - index);
            text = text.Insert(index, image);
            return text;
        }

        /// <summary>
        /// "(size: 2)[Hi]" becomes "&lt;size=2&gt;Hi&lt;/size&gt;". The hook runs to its matching
        /// "]", and any macros inside it stay for later passes.
        /// </summary>
        public static string ParseSize(string text, int index)
        {
            int tagEndIndex = FindTagEndIndex(text, index);
            int openBracketIndex = text.IndexOf("[", index) + 1;

            string sizeTag = text.Substring(index, openBracketIndex - index);

            sizeTag = Regex.Replace(sizeTag, @"\(text-size:|\(size:", "<size=");
            sizeTag = Regex.Replace(sizeTag, @"\).*\[", ">");
            // All spaces are removed from the opening tag. Anything between ")" and "[" was
            // already dropped.
            sizeTag = Regex.Replace(sizeTag, @" ", string.Empty);

            string innerText = text.Substring(openBracketIndex, tagEndIndex + 1 - openBracketIndex);

            innerText = innerText.Remove(innerText.Length - 1);
            innerText += "</size>";

            text = text.Remove(index, tagEndIndex + 1 - index);
            text = text.Insert(index, innerText);
            // The closing tag and the hook body are inserted first, and the opening tag is then
            // inserted at the same index, so it ends up in front.
            text = text.Insert(index, sizeTag);
            return text;
        }

        /// <summary>
        /// "(font: Serif)[Hi]" becomes "&lt;font=Serif&gt;Hi&lt;/font&gt;". Only the spaces right
        /// after "font:" are dropped, so font names can contain spaces.
        /// </summary>
        public static string ParseFont(string text, int index)
        {
            int tagEndIndex = FindTagEndIndex(text, index);
            int openBracketIndex = text.IndexOf("[", index) + 1;

            string fontTag = text.Substring(index, openBracketIndex - index);

            fontTag = Regex.Replace(fontTag, @"\(font:\s*", "<font=");
            fontTag = Regex.Replace(fontTag, @"\).*\[", ">");

            string innerText = text.Substring(openBracketIndex, tagEndIndex + 1 - openBracketIndex);

            innerText = innerText.Remove(innerText.Length - 1);
            innerText += "</font>";

            text = text.Remove(index, tagEndIndex + 1 - index);
            text = text.Insert(index, innerText);
            text = text.Insert(index, fontTag);
            return text;
        }

        /// <summary>
        /// "(color: red)[Hi]" becomes "&lt;red&gt;Hi&lt;/color&gt;" and "(#f00)[Hi]" becomes
        /// "&lt;#f00&gt;Hi&lt;/color&gt;". Spaces are removed from the opening tag.
        /// </summary>
        public static string ParseColor(string text, int index)
        {
            int tagEndIndex = FindTagEndIndex(text, index);
            int openBracketIndex = text.IndexOf("[", index) + 1;

            string color = text.Substring(index, openBracketIndex - index);

            color = Regex.Replace(color, @"\(text-color:|\(color:", "<");
            color = Regex.Replace(color, @"\(#", "<#");
            color = Regex.Replace(color, @"\).*\[", ">");
            color = Regex.Replace(color, @" ", string.Empty);

            string innerText = text.Substring(openBracketIndex, tagEndIndex + 1 - openBracketIndex);

            innerText = innerText.Remove(innerText.Length - 1);
            innerText += "</color>";

            text = text.Remove(index, tagEndIndex + 1 - index);
            text = text.Insert(index, innerText);
            text = text.Insert(index, color);

            return text;
        }

        /// <summary>
        /// Returns the absolute index of the "]" that balances the first "[" at or after index.
        /// Example: for "[x [y] z]" the depth goes 1, 2, 1, 0, and the last "]" is returned. If the
        /// depth never returns to 0, the first "]" after index is used.
        /// </summary>
        public static int FindTagEndIndex(string text, int index)
        {
            string newText = text.Substring(index, text.Length - index);

            MatchCollection matches = Regex.Matches(newText, @"\[|\]");

            int tagEndIndex = text.IndexOf("]", index);

            int depth = 0;

            foreach (Match match in matches)
            {
                if (match.Value == "[")
                {
                    depth++;
                }
                else if (match.Value == "]")
                {
                    depth--;

                    if (depth == 0)
                    {
                        tagEndIndex = index + match.Index;
                        break;
                    }
                }
            }

            return tagEndIndex;
        }

        /// <summary>
        /// Apostrophes are converted last because ReplaceBoldTags still needs to see the escaped
        /// "&amp;#39;&amp;#39;" form.
        /// </summary>
        public static string ReplaceStyleTags(string text)
        {
            text = ReplaceItalicTags(text);
            text = ReplaceBoldTags(text);
            text = ReplaceSupTags(text);
            text = Regex.Replace(text, "&#39;", "’");
            return text;
        }

        /// <summary>
        /// Alternates "&lt;b&gt;" and "&lt;/b&gt;" for each "''" or "&amp;#39;&amp;#39;". The
        /// matches come from the original string, so extralength keeps their positions in line with
        /// the edited text. Example: "''a''" becomes "&lt;b&gt;a&lt;/b&gt;".
        /// </summary>
        public static string ReplaceBoldTags(string text)
        {
            string pattern = @"''|&#39;&#39;";
            Match match = Regex.Match(text, pattern);
            int matchcount = 1;
            int extralength = 0;
            while (match.Success)
            {
                text = text.Remove(match.Index + extralength, match.Value.Length);
                if (matchcount % 2 == 0)
                {
                    text = text.Insert(match.Index + extralength, "</b>");
                    extralength += "</b>".Length - match.Value.Length;
                }
                else
                {
                    text = text.Insert(match.Index + extralength, "<b>");
                    // Replacing the 10-character escaped form with "<b>" shifts later positions by
                    // 3 - 10 = -7.
                    extralength += "<b>".Length - match.Value.Length;
                }

                matchcount++;
                match = match.NextMatch();
            }
            return text;
        }

        /// <summary>
        /// Alternates "&lt;i&gt;" and "&lt;/i&gt;" for each "//". Each replacement is one or two
        /// characters longer than the "//" it replaces, hence the +1 and +2 shifts. An odd count
        /// leaves the last tag unclosed.
        /// </summary>
        public static string ReplaceItalicTags(string text)
        {
            string pattern = @"//";
            Match match = Regex.Match(text, pattern);
            int matchcount = 1;
            int extralength = 0;
            while (match.Success)
            {
                text = text.Remove(match.Index + extralength, pattern.Length);
                if (matchcount % 2 == 0)
                {
                    text = text.Insert(match.Index + extralength, "</i>");
                    extralength += 2;
                }
                else
                {
                    text = text.Insert(match.Index + extralength, "<i>");
                    extralength += 1;
                }

                matchcount++;
                match = match.NextMatch();
            }
            return text;
        }

        /// <summary>
        /// Alternates "&lt;sup&gt;" and "&lt;/sup&gt;" for each "^^". The tags are 3 and 4
        /// characters longer than the marker they replace.
        /// </summary>
        public static string ReplaceSupTags(string text)
        {
            string pattern = @"\^\^";
            Match match = Regex.Match(text, pattern);
            int matchcount = 1;
            int extralength = 0;
            while (match.Success)
            {
                text = text.Remove(match.Index + extralength, 2);
                if (matchcount % 2 == 0)
                {
                    text = text.Insert(match.Index + extralength, "</sup>");
                    extralength += 4;
                }
                else
                {
                    text = text.Insert(match.Index + extralength, "<sup>");
                    extralength += 3;
                }

                matchcount++;
                match = match.NextMatch();
            }
            return text;
        }

        public static TextEffect ParseTextEffectFromTag(string text)
        {
            string withoutBracket = Regex.Replace(text, @"\]|\[", string.Empty).Trim();
            // Tokens are words or quoted strings made of word characters, "/" and spaces. Token 0
            // is the tag name.
            MatchCollection matches = Regex.Matches(withoutBracket, @"\w+|(?:""|&quot;)[\/\w\s]*(?:""|&quot;)");

            string[] split = new string[matches.Count];
            int index = 0;
            foreach (Match m in matches)
            {
                string value = m.Value;
                split[index++] = Regex.Replace(value, @"""|&quot;", string.Empty);
            }

            TextEffect textEffect = new TextEffect();
            // With 3 tokens it passes tokens 1 and 2. With 4 it also passes token 2 as an integer.
            // With 5 it passes tokens 2 and 3 as integers. Integers that fail to parse become 0,
            // and any other token count gives a default TextEffect.
            if (split.Length == 3)
            {
                textEffect = new TextEffect(split[1], split[2]);
            }
            else if (split.Length == 4)
            {
                int delay;
                int.TryParse(split[2], out delay);
                textEffect = new TextEffect(split[1], split[3], delay);
            }
            else if (split.Length == 5)
            {
                int delay;
                int.TryParse(split[2], out delay);
                int speed;
                int.TryParse(split[3], out speed);
                textEffect = new TextEffect(split[1], split[4], delay, speed);
            }
            return textEffect;
        }

        public static SoundEffect ParseSoundEffectFromTag(string text)
        {
            string withoutBracket = Regex.Replace(text, @"\]|\[", string.Empty).Trim();
            // The tag is split on single spaces, so quoted values cannot contain spaces.
            string[] split = withoutBracket.Split(' ');
            for (int i = 0; i < split.Length; i++)
            {
                split[i] = Regex.Replace(split[i], @"""|&quot;", string.Empty);
            }

            SoundEffect soundEffect = new SoundEffect();
            if (split.Length == 2)
            {
                // "stop" is passed with an empty second argument. Any other single value goes to
                // the one-argument constructor, three tokens pass two values, and other counts
                // give a default SoundEffect.
                if (split[1] == "stop")
                {
                    soundEffect = new SoundEffect(split[1], string.Empty);
                }
                else
                {
                    soundEffect = new SoundEffect(split[1]);
                }
            }
            else if (split.Length == 3)
            {
                soundEffect = new SoundEffect(split[1], split[2]);
            }

            return soundEffect;
        }

        public static GestureEffect ParseGestureEffectFromTag(string text)
        {
            string withoutBracket = Regex.Replace(text, @"\]|\[", string.Empty).Trim();
            string[] split = withoutBracket.Split(' ');
            for (int i = 0; i < split.Length; i++)
            {
                split[i] = Regex.Replace(split[i], @"""|&quot;", string.Empty);
            }
            // Requires at least four space-separated tokens. Tokens 1 to 3 are passed to the
            // constructor.
            GestureEffect gestureEffect = new GestureEffect(split[1], split[2], split[3]);
            return gestureEffect;
        }

        public static AnimationEffect ParseAnimationEffectFromTag(string text)
        {
            string withoutBracket = Regex.Replace(text, @"\]|\[", string.Empty).Trim();
            string[] split = withoutBracket.Split(' ');
            for (int i = 0; i < split.Length; i++)
            {
                split[i] = Regex.Replace(split[i], @"""|&quot;", string.Empty);
            }
            // Requires at least three tokens. Tokens 1 and 2 are passed to the constructor.
            AnimationEffect animationEffect = new AnimationEffect(split[1], split[2]);
            return animationEffect;
        }

        public static TapEffect ParseTapEffectFromTag(string text)
        {
            string withoutBracket = Regex.Replace(text, @"\]|\[", string.Empty).Trim();
            string[] split = withoutBracket.Split(' ');
            for (int i = 0; i < split.Length; i++)
            {
                split[i] = Regex.Replace(split[i], @"""|&quot;", string.Empty);
            }
            // Requires at least two tokens. Token 1 is passed to the constructor.
            TapEffect tapEffect = new TapEffect(split[1]);
            return tapEffect;
        }
}
