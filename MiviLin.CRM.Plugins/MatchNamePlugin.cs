/*
 * Builds normalized match keys for contact, account and lead records and writes them onto the
 * record as it is saved. Execute reads the target entity, puts together a person or company name
 * from its fields (on Update, fields missing from the target come from the stored record) and
 * stores the result of normalize with setFieldString: in new_matchname, or for leads in
 * new_matchcontact and new_matchcompany. normalize runs the helpers in a fixed order: it
 * lowercases and filters the name, drops text in parentheses, strips words from m_suffixes,
 * removes spaces, then folds accented letters to ASCII and keeps only letters and digits. The
 * suffix list and the filter regex are shared instance fields that the helpers only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Query;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;

namespace MiviLin.CRM.Plugins
{
    public class MatchNamePlugin : IPlugin
    {
        CrmService m_service = null;
        /// <summary>
        /// Words stripped only when a space separates them from the rest of the name, at its start
        /// or end. A name made of one of these words alone, such as "nv", is left as it is.
        /// </summary>
        List<string> m_suffixes = new List<string>()
        {
            "nv",
            "sa",
            "vzw",
            "bvba",
            "cvba",
            "sarl",
            "sprl",
            "scrl",
            "nvsa",
            "bv",
            "llc",
            "gmbh",
            "ltd",
            "ag",
            "kt",
            "og",
            "vof",
            "cvoa",
            "commva",
            "commv",
            "ebvba",
            "ez",
            "belgium"
        };
        /// <summary>
        /// Keeps digits, ASCII letters, the à-ý and À-Ý ranges, spaces and parentheses and deletes
        /// everything else. Spaces and parentheses are kept because the parenthesis and suffix
        /// steps that follow need them as delimiters.
        /// </summary>
        Regex m_regex = new Regex(@"[^0-9A-Za-zà-ýÀ-Ý ()]");

        /// <summary>
        /// Only stage 10 does any work; in any other stage the method returns without touching the
        /// target. Create and Update messages are handled; other messages pass through unchanged.
        /// </summary>
        public void Execute(IPluginExecutionContext context)
        {
            //Get the Target from inputparameter
            DynamicEntity target = null;
            // Every failure, including the unsupported-entity case below, is rethrown as an
            // InvalidPluginExecutionException by the catch at the end.
            try
            {
                if (context.InputParameters.Properties.Contains("target")
                 && context.InputParameters.Properties["target"] is DynamicEntity)
                {
                    target = (DynamicEntity)context.InputParameters.Properties["target"];
                }
                // Raised when the input parameters hold no DynamicEntity under "target".
                if (target == null)
                    throw new NullReferenceException("target");

                //make sure the context is PreOperation, ignore the plugin in PostOperationStage
                if (context.Stage == 10)
                {
                    String name = "";

                    if (context.MessageName == "Update")
                    {
                        ICrmService service = context.CreateCrmService(true);
                        // Loads the stored record with all columns so that name parts not in the
                        // target can be taken from it. The key property is named after the entity,
                        // e.g. "accountid" for account.
                        BusinessEntity businessEntity = service.Retrieve(target.Name, ((Key)target.Properties[target.Name + "id"]).Value, new AllColumns());

                        String matchname;
                        switch (target.Name)
                        {
                            case "contact":
                                // Each name part comes from the target when present, otherwise
                                // from the stored record. A null stored first name gives just " ",
                                // which normalize trims away.
                                name = (target.Properties.Contains("firstname") ? target.Properties["firstname"] + " " : ((contact)businessEntity).firstname + " ");
                                name += (target.Properties.Contains("lastname") ? target.Properties["lastname"].ToString() : ((contact)businessEntity).lastname);
                                matchname = normalize(name);
                                setFieldString(target, "new_matchname", matchname);
                                break;
                            case "account":
                                name = (target.Properties.Contains("name") ? target.Properties["name"].ToString() : ((account)businessEntity).name);
                                matchname = normalize(name);
                                setFieldString(target, "new_matchname", matchname);
                                break;
                            case "lead":
                                name = (target.Properties.Contains("firstname") ? target.Properties["firstname"] + " " : ((lead)businessEntity).firstname + " ");
                                name += (target.Properties.Contains("lastname") ? target.Properties["lastname"].ToString() : ((lead)businessEntity).lastname);
                                matchname = normalize(name);
                                setFieldString(target, "new_matchcontact", matchname);

                                // The company key is built separately from the person key on the
                                // same lead, so a lead gets two independent match values.
                                name = (target.Properties.Contains("companyname") ? target.Properties["companyname"].ToString() : ((lead)businessEntity).companyname);
                                matchname = normalize(name);
                                setFieldString(target, "new_matchcompany", matchname);
                                break;
                            default:
                                // Entities other than contact, account and lead fail the save
                                // here.
                                throw new NullReferenceException("target");
                        }
                    }
                    else if (context.MessageName == "Create")
                    {
                        switch (target.Name)
                        {
                            case "contact":
                                if (target.Properties.Contains("firstname"))
                                    name = target.Properties["firstname"] + " ";
                                if (target.Properties.Contains("lastname"))
                                    name += target.Properties["lastname"].ToString();
                                // On Create only the target's own fields are used, so a missing
                                // part simply leaves name shorter, or empty for an empty key.
                                String matchname = normalize(name.Trim());
                                setFieldString(target, "new_matchname", matchname);
                                break;
                            case "account":
                                if (target.Properties.Contains("name"))
                                    name = target.Properties["name"].ToString();
                                matchname = normalize(name.Trim());
                                setFieldString(target, "new_matchname", matchname);
                                break;
                            case "lead":
                                if (target.Properties.Contains("firstname"))
                                    name = target.Properties["firstname"] + " ";
                                if (target.Properties.Contains("lastname"))
                                    name += target.Properties["lastname"].ToString();
                                matchname = normalize(name.Trim());
                                setFieldString(target, "new_matchcontact", matchname);

                                // Reset needed because name still holds the lead's person name;
                                // without it a lead with no companyname would get the person key
                                // as its company key.
                                name = "";
                                if (target.Properties.Contains("companyname"))
                                    name = target.Properties["companyname"].ToString();
                                matchname = normalize(name.Trim());
                                setFieldString(target, "new_matchcompany", matchname);
                                break;
                            default:
                                throw new NullReferenceException("target");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The message embeds the full text of the inner exception, and the inner exception
                // is kept as the cause.
                throw new InvalidPluginExecutionException("An error occurred in the Matchname plug-in. " + e, e);
            }
        }

        /// <summary>
        /// Adds a new StringProperty when the field is absent, otherwise overwrites the existing
        /// value. Because the target is changed before it is saved, the value is stored with the
        /// record.
        /// </summary>
        private void setFieldString(DynamicEntity entity, string fieldName, string value)
        {
            if (!entity.Properties.Contains(fieldName))
            {
                entity.Properties.Add(new StringProperty(fieldName, value));
            }
            else
            {
                entity.Properties[fieldName] = value;
            }
        }

        /// <summary>
        /// Normalizes the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        string normalize(string name)
        {
            // Worked example: "Acme (Bxl) NV" becomes "acme (bxl) nv", then "acme nv" after the
            // parentheses step, "acme" after suffix removal, and stays "acme" through the last
            // steps.
            name = (name ?? "").ToLower().Trim();
            name = m_regex.Replace(name, "");
            // Parentheses go before suffixes so a trailing note like "(bxl)" does not hide a
            // legal-form word in front of it.
            name = removeStuffBetweenParenthesis(name);
            name = removeSuffix(name);
            // Spaces are removed only after removeSuffix, which needs them to find word
            // boundaries.
            name = name.Replace(" ", "");
            name = removeSpecialCharacters(name);
            return name;
        }

        /// <summary>
        /// Removes the stuff between parenthesis.
        /// </summary>
        /// <param name="toClean">To clean.</param>
        /// <returns></returns>
        string removeStuffBetweenParenthesis(string toClean)
        {
            // Loops while a "(" has a ")" somewhere after it. An unmatched "(" stays, and the
            // final regex in removeSpecialCharacters removes it later.
            while (toClean.Contains("(") && toClean.IndexOf(")", toClean.IndexOf("(")) > -1)
            {
                // Joins the text before the first "(" (with trailing spaces trimmed, or empty if
                // "(" is first) to the text after the matching ")". E.g. "acme (bxl) nv": "acme" +
                // " nv" gives "acme nv".
                toClean = (toClean.IndexOf("(") != 0 ? toClean.Substring(0, toClean.IndexOf("(")).TrimEnd() : "") + toClean.Substring(toClean.IndexOf(")", toClean.IndexOf("(")) + 1);
            }
            return toClean;
        }
        
        /// <summary>
        /// Removes the suffix.
        /// </summary>
        /// <param name="toClean">To clean.</param>
        /// <returns></returns>
        string removeSuffix(string toClean)
        {
            // Repeats because removing one word can expose another. E.g. "acme bvba belgium":
            // "bvba" is checked first but is not yet at the end, so pass one removes only
            // "belgium"; pass two removes "bvba", giving "acme".
            while (m_suffixes.Any(suffix => toClean.EndsWith(" " + suffix) || toClean.StartsWith(suffix + " ")))
            {
                foreach (string suffix in m_suffixes)
                {
                    if (toClean.EndsWith(" " + suffix))
                    {
                        // Removes the suffix together with the space before it.
                        toClean = toClean.Substring(0, toClean.Length - suffix.Length - 1);
                    }
                    if (toClean.StartsWith(suffix + " "))
                    {
                        // Removes a leading suffix together with the space after it, e.g. "sa
                        // acme" becomes "acme".
                        toClean = toClean.Substring(suffix.Length + 1);
                    }
                }
            }
            return toClean;
        }
        
        /// <summary>
        /// Removes the special characters.
        /// </summary>
        /// <param name="toProcess">To process.</param>
        /// <returns></returns>
        string removeSpecialCharacters(IEnumerable<char> toProcess)
        {
            StringBuilder b = new StringBuilder();
            // Each character may expand to two letters, e.g. "æ" to "ae" and "ß" to "ss", so the
            // result can be longer than the input.
            foreach (char character in toProcess)
            {
                b.Append(getSearchNameCharacter(character));
            }
            // After folding, anything that is still not an ASCII letter or digit is dropped,
            // including leftover parentheses and characters with no mapping.
            return new Regex(@"[^0-9A-Za-z]").Replace(b.ToString(), "");
        }

        /// <summary>
        /// Gets the search name character.
        /// </summary>
        /// <param name="character">The character.</param>
        /// <returns>The matchname for a character</returns>
        private static string getSearchNameCharacter(char character)
        {
            // Matches on the numeric character code; the comments beside the cases show the
            // character each code is meant to be. Codes not listed come back as the character
            // itself, for the caller's final filter to keep or drop.
            switch ((int)character)
            {
                case 138: // Š
                    return "S";
                case 140: // Œ
                    return "OE";
                case 142: // Ž
                    return "Z";
                case 154: // š
                    return "s";
                case 156: // œ
                    return "oe";
                case 158: // ž
                    return "z";
                case 159: // Ÿ
                    return "Y";
                case 192: // À
                case 193:
                case 194:
                case 195: // Ã
                case 196: // Ä
                case 197: // Å
                    return "A";
                case 198: // Æ
                    return "AE";
                case 199: // Ç
                    return "C";
                case 200: // È
                case 201:
                case 202:
                case 203: // Ë
                    return "E";
                case 204: // Ì
                case 205:
                case 206:
                case 207: // Ï
                    return "I";
                case 208: // Ð
                    return "D";
                case 209: // Ñ
                    return "N";
                case 210: // Ò
                case 211:
                case 212:
                case 213: // Õ
                case 214: // Ö
                    return "O";
                case 215: // ×
                    return "x";
                case 216: // Ø
                    return "O";
                case 217: // Ù
                case 218:
                case 219:
                case 220: // Ü
                    return "U";
                case 221: // Ý
                    return "Y";
                case 223: // ß
                    return "ss";
                case 224: // à
                case 225:
                case 226:
                case 227: // ã
                case 228: // ä
                case 229: // å
                    return "a";
                case 230: // æ
                    return "ae";
                case 231: // ç
                    return "c";
                case 232: // è
                case 233:
                case 234:
                case 235: // ë
                    return "e";
                case 236: // ì
                case 237:
                case 238:
                case 239: // ï
                    return "i";
                case 240: // ð
                    return "o";
                case 241: // ñ
                    return "n";
                case 242: // ò
                case 243:
                case 244:
                case 245: // õ
                case 246: // ö
                    return "o";
                case 248: // ø
                    return "o";
                case 249: // ù
                case 250:
                case 251:
                case 252: // ü
                    return "u";
                case 253: // ý
                    return "y";
                case 255: // ÿ
                    return "y";
                default:
                    return character.ToString();
            }
        }
    }
}
