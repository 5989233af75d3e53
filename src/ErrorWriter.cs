/*
 * Builds a catalogue of error and warning definitions from an embedded resource and writes them as
 * XML. The constructor reads each resource entry, takes its integer code from the value and its
 * description and hint texts from matching static properties on Strings, and files it as a warning
 * or an error according to its key prefix. ErrorDefinition scans the description and hint for
 * brace placeholders. These placeholders later name the elements that carry positional parameters
 * when a single error or warning is written. MakeError produces a complete Response document
 * around one error, and WriteTo lists the custom definitions of both kinds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace SelsaVio
{
    /// <summary>
    /// One catalogue entry; parameters holds placeholder names without braces, in order of first
    /// appearance across description then hint.
    /// </summary>
    internal class ErrorDefinition
    {
        public readonly CustomCode code;
        public readonly string description;
        public readonly string hint;
        public readonly bool isWarning;
        public readonly List<string> parameters;

        public ErrorDefinition(
            CustomCode code,
            string description,
            string hint,
            bool isWarning)
        {
            var parameterHashSet = new HashSet<string>();
            parameters = new List<string>();

            this.code = code;
            this.description = description;
            this.hint = hint;
            this.isWarning = isWarning;

            // Matches lazily from an opening brace to the nearest closing brace. Example:
            // description "Volume {name} missing on {array}" and hint "Reconnect {array}" give
            // parameters name, array, and the hash set skips the repeated {array}.
            Regex regex = new Regex("{.*?}");
            foreach (var match in regex.Matches(description + " " + hint))
            {
                string foundItem = match.ToString();

                if (!parameterHashSet.Contains(foundItem))
                {
                    parameterHashSet.Add(foundItem);
                    parameters.Add(foundItem.Substring(1, foundItem.Length - 2));
                }
            }
        }
    }

    /// <summary>
    /// Errors and warnings live in separate dictionaries keyed by code, and a code's presence in
    /// warnings decides how AppendSingle labels it.
    /// </summary>
    public class ErrorWriter
    {
        private readonly Dictionary<CustomCode, ErrorDefinition> errors = new Dictionary<CustomCode, ErrorDefinition>();
        private readonly Dictionary<CustomCode, ErrorDefinition> warnings = new Dictionary<CustomCode, ErrorDefinition>();

        public ErrorWriter()
        {
            using ResourceSet resourceSet = new ResourceSet(typeof(ErrorWriter).Assembly.GetManifestResourceStream("SelsaVio.Error.resources"));

            foreach (System.Collections.DictionaryEntry dataEntry in resourceSet)
            {
                string errorTypeName = dataEntry.Key.ToString();
                // Keys starting with Warning become warnings; every other key is an error.
                bool isWarning = errorTypeName.StartsWith("Warning");
                // A value that does not parse leaves code at 0, and the entry is then registered
                // under that code.
                int.TryParse(dataEntry.Value.ToString(), out int code);

                // Each resource key needs non-public static properties named key plus Description
                // and key plus Hint on Strings; if one is missing, GetProperty returns null and
                // the GetValue call below throws.
                var descriptionProperty = typeof(Strings).GetProperty(errorTypeName + "Description", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                var hintProperty = typeof(Strings).GetProperty(errorTypeName + "Hint", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

                string description = descriptionProperty.GetValue(null) as string;
                string hint = hintProperty.GetValue(null) as string;

                Register((CustomCode)code, description, hint, isWarning);
            }

            // This entry is added with empty texts after the resource entries, so the resource
            // must not also define it: Dictionary.Add throws on a duplicate code.
            Register(CustomCode.WarningSyncInProgress, string.Empty, string.Empty, true);
        }

        /// <summary>
        /// WriteTo lists only codes above 1000.
        /// </summary>
        private bool IsCustomError(CustomCode errorCode)
        {
            return (int)errorCode > 1000;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the code is already in the chosen dictionary,
        /// so each code may be registered once per kind.
        /// </summary>
        private void Register(
            CustomCode code,
            string description,
            string hint,
            bool isWarning)
        {
            if (isWarning)
            {
                warnings.Add(code, new ErrorDefinition(
                                        code,
                                        description,
                                        hint,
                                        isWarning));
            }
            else
            {
                errors.Add(code, new ErrorDefinition(
                                        code,
                                        description,
                                        hint,
                                        isWarning));
            }
        }

        /// <summary>
        /// Only registered error codes are accepted; the lookup throws KeyNotFoundException for a
        /// code found only among warnings.
        /// </summary>
        public string MakeError(CustomCode errorCode, params string[] parameters)
        {
            var errorDefinition = errors[errorCode];
            MemoryStream ms = new MemoryStream();

            // The stream is read back inside the using block, because disposing the XmlTextWriter
            // closes the underlying MemoryStream.
            using (var xmlWriter = new XmlTextWriter(ms, Encoding.UTF8))
            {
                xmlWriter.Formatting = Formatting.Indented;
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("Response");
                xmlWriter.WriteAttributeString("xmlns", SRMCommand.SRMNamespace);
                xmlWriter.WriteAttributeString("xmlns:northwindarrays", "http://www.northwindarrays.example/sra");

                AppendSingleError(xmlWriter, errorCode, parameters);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();
                xmlWriter.Flush();

                // Rewinds after Flush so the reader starts at the beginning of the written
                // document.
                ms.Position = 0;
                return new StreamReader(ms).ReadToEnd();
            }
        }

        /// <summary>
        /// This and AppendSingleWarning share AppendSingle, which takes the element name from the
        /// registry rather than from the method called.
        /// </summary>
        public void AppendSingleError(XmlTextWriter writer, CustomCode errorCode, params string[] parameters)
        {
            AppendSingle(writer, errorCode, parameters);
        }

        public void AppendSingleWarning(XmlTextWriter writer, CustomCode warningCode, params string[] parameters)
        {
            AppendSingle(writer, warningCode, parameters);
        }

        /// <summary>
        /// Warnings are checked first, so a code in both dictionaries is written as a Warning.
        /// Arguments map to placeholder names by position: with parameters name, array and
        /// arguments vol1, fa01, it writes prefixed child elements name with vol1 and array with
        /// fa01. More arguments than placeholders throws ArgumentOutOfRangeException.
        /// </summary>
        private void AppendSingle(XmlTextWriter writer, CustomCode errorCode, params string[] parameters)
        {
            bool isWarning = warnings.ContainsKey(errorCode);

            var errorDefinition = isWarning ? warnings[errorCode] : errors[errorCode];

            writer.WriteStartElement(isWarning ? "Warning" : "Error");
            writer.WriteAttributeString("code", ((int)errorCode).ToString(CultureInfo.InvariantCulture));

            for (int c = 0; c < parameters.Length; c++)
            {
                writer.WriteElementString("northwindarrays:" + errorDefinition.parameters[c], parameters[c]);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Pair this with EndWarningsTag around a run of AppendSingleWarning calls; EndWarningsTag
        /// closes whichever element is currently open.
        /// </summary>
        public void StartWarningsTag(XmlTextWriter writer)
        {
            writer.WriteStartElement("Warnings");
        }

        public void EndWarningsTag(XmlTextWriter writer)
        {
            writer.WriteEndElement();
        }

        private delegate void WriteError(Dictionary<CustomCode, ErrorDefinition> errors, string tag);

        /// <summary>
        /// Writes an ErrorDefinitions block and then a WarningDefinitions block, skipping each when
        /// its dictionary is empty; the lambda's errors parameter is whichever dictionary is
        /// passed, not the field.
        /// </summary>
        public void WriteTo(XmlTextWriter writer)
        {
            WriteError writeError = (errors, tag) =>
            {
                if (errors.Count > 0)
                {
                    writer.WriteStartElement(tag + "s");

                    foreach (var pair in errors)
                    {
                        var errorDefinition = pair.Value;

                        // Codes of 1000 or below are left out, but the plural wrapper is still
                        // written whenever the dictionary has entries, so it can be empty.
                        if (IsCustomError(errorDefinition.code))
                        {
                            writer.WriteStartElement(tag);
                            writer.WriteAttributeString("code", ((int)errorDefinition.code).ToString(CultureInfo.InvariantCulture));
                            writer.WriteElementString("Description", errorDefinition.description);
                            writer.WriteElementString("FixHint", errorDefinition.hint);
                            writer.WriteEndElement();
                        }
                    }

                    writer.WriteEndElement();
                }
            };

            writeError(errors, "ErrorDefinition");
            writeError(warnings, "WarningDefinition");
        }
    }
}
