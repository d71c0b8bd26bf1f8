/*
 * Builds a page from a layout, read from a file or given inline: the content replaces every
 * @RenderBody(), then each @Raw(name) is filled from layoutData, then a dictionary model, then a
 * public property of modelType, in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace domain.theme
{
    public static class Theme
    {
        public static string ConvertHtmlLayout(string content, string layout, Dictionary<string, object> layoutData, bool layoutIsFile, Type modelType, object model)
        {
            string html = (layoutIsFile ? File.ReadAllText(layout) : layout).Replace("@RenderBody()", content);
            return Regex.Replace(html, @"@Raw\((\w+)\)", m =>
            {
                string name = m.Groups[1].Value;
                object value = null;
                if (layoutData != null && layoutData.ContainsKey(name))
                {
                    value = layoutData[name];
                }
                else if (model is IDictionary && ((IDictionary)model).Contains(name))
                {
                    value = ((IDictionary)model)[name];
                }
                else if (model != null && modelType.GetProperty(name) != null)
                {
                    value = modelType.GetProperty(name).GetValue(model);
                }
                // Unknown names and null values become an empty string; values go in through
                // ToString with no HTML encoding, so @Raw(title) with layoutData title = "Home"
                // gives Home.
                return value == null ? "" : value.ToString();
            });
        }
    }
}
