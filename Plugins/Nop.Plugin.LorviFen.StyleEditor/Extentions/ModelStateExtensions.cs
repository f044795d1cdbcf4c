/*
 * Flattens an MVC ModelStateDictionary into a flat list of Error objects, one for each validation
 * message, each tagged with the key of the field that raised it, so every message can be returned
 * together.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Collections.Generic;
using System.Linq;

namespace Nop.Plugin.LorviFen.StyleEditor.Extentions
{
    public static class ModelStateExtensions
    {
        public static IEnumerable<Error> AllErrors(this ModelStateDictionary modelState)
        {
            var result = new List<Error>();
            // Fields with no errors are left out, while a field with two messages yields two
            // entries. For example, a FileContant key holding two errors gives two Error objects,
            // both with Key "FileContant".
            var erroneousFields = modelState.Where(ms => ms.Value.Errors.Any())
                                            .Select(x => new { x.Key, x.Value.Errors });

            foreach (var erroneousField in erroneousFields)
            {
                var fieldKey = erroneousField.Key;
                var fieldErrors = erroneousField.Errors
                                   .Select(error => new Error(fieldKey, error.ErrorMessage));
                result.AddRange(fieldErrors);
            }

            // A valid model state returns an empty list, never null.
            return result;
        }
    }

    /// <summary>
    /// A plain key and message pair, built by AllErrors.
    /// </summary>
    public class Error
    {
        public Error(string key, string message)
        {
            Key = key;
            Message = message;
        }

        public string Key { get; set; }
        public string Message { get; set; }
    }
}
