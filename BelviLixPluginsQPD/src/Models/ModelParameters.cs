/*
 * Turns a model parameter string into a dictionary of names and values, with each name and value
 * trimmed.
 */
using System;
using System.Collections.Generic;

namespace BelviLix.Plugins.Models
{
    /// <summary>
    /// Geometry model parameters are written as NAME=value pairs separated by ';', e.g. "D=160;CL=40".
    /// </summary>
    public static class ModelParameters
    {
        public static Dictionary<string, string> Parse(string modelParams)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            // A null string gives an empty dictionary, and the empty entries left by ";;" or a
            // trailing ';' are skipped.
            foreach (string pair in (modelParams ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The limit of 2 keeps any later '=' in the value, so "A=1=2" gives A → "1=2". A
                // pair with no '=' is dropped.
                string[] nameAndValue = pair.Split(new[] { '=' }, 2);
                if (nameAndValue.Length == 2)
                {
                    // A repeated name keeps its last value, and names are compared
                    // case-sensitively.
                    parameters[nameAndValue[0].Trim()] = nameAndValue[1].Trim();
                }
            }

            return parameters;
        }
    }
}
