/*
 * Parses a configuration type's properties along with their XML documentation through TypeParser,
 * then filters those properties by a search term. ParseConfigurationObject produces the
 * DotnetObject that FindProperty takes, and FindProperty wraps each match with a section name
 * taken from the object's name. The error helpers keep one ErrorMessage string: string messages
 * are appended to it, and a null or "CLEAR" message resets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Westwind.TypeImporter;
using Westwind.Utilities;

namespace WebSurge.Utilities;

/// <summary>
/// Main function is to parse a configuration object
/// for XML comments and handle all the information.
/// </summary>
public class ConfigurationParser 
{
    public DotnetObject ParseConfigurationObject(Type appConfigType, bool addToCollection = false)
    {
        // Only XML documentation comments are read; description attributes are ignored.
        var parser = new TypeParser()
        {
            ParseXmlDocumentation = true,
            ParseDescriptionAttributes = false
        };

        return parser.ParseObject(appConfigType,false);
    }

    public List<ConfigurationPropertyItem> FindProperty(string textToFind, DotnetObject obj)
    {
        List<ConfigurationPropertyItem>  propertyList = new List<ConfigurationPropertyItem>();
        
        foreach (var prop in obj.Properties)
        {
            // Trimming on every pass gives the same result each time, so a whitespace-only term
            // acts like an empty one.
            textToFind = textToFind.Trim();
            var camelCaseName = StringUtils.FromCamelCase(prop.Name);

            // An empty term matches every property; otherwise a case-insensitive substring match
            // on the raw name, the help text or the camel-case-split name is enough.
            if (string.IsNullOrEmpty(textToFind) ||
                prop.Name.Contains(textToFind, StringComparison.InvariantCultureIgnoreCase) ||
                prop.HelpText.Contains(textToFind, StringComparison.InvariantCultureIgnoreCase) ||
                camelCaseName.Contains(textToFind, StringComparison.InvariantCultureIgnoreCase))
            {
                var item = new ConfigurationPropertyItem
                {
                    Property = prop,
                    Section = obj.Name.Replace("Configuration", ""),
                };

                item.SectionDisplayName = StringUtils.FromCamelCase(item.Section);
                
                propertyList.Add(item);
            }
        }

        return propertyList;
    }
    
    #region Error Handling

    public string ErrorMessage { get; set; }

    protected void SetError()
    {
        SetError("CLEAR");
    }

    /// <summary>
    /// Messages accumulate rather than replace each other, so callers should clear before a new
    /// operation.
    /// </summary>
    protected void SetError(string message)
    {
        if (message == null || message == "CLEAR")
        {
            ErrorMessage = string.Empty;
            return;
        }

        ErrorMessage += message;
    }

    /// <summary>
    /// Unlike the string overload, an exception replaces ErrorMessage; with checkInner the
    /// innermost exception's message is used instead.
    /// </summary>
    protected void SetError(Exception ex, bool checkInner = false)
    {
        if (ex == null)
        {
            ErrorMessage = string.Empty;
            return;
        }

        var e = ex;
        if (checkInner)
            e = ex.GetBaseException();

        ErrorMessage = e.Message;
    }

    #endregion

}

public class ConfigurationPropertyItem
{
    public ObjectProperty Property { get; set; }
    public string SectionDisplayName { get; set; }

    public string Section { get; set; }
}
