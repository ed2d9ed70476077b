/*
 * Normalizes path pieces into one forward-slash path; it builds the registry-derived home
 * directories and the hpasset.exe path.
 */
using System;
using System.Text.RegularExpressions;

namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// Provide some static methods to handle path issue.
    /// </summary>
    public class PathHelper
    {
        /// <summary>
        /// Joins the given parts with "/", dropping empty parts and the slashes and backslashes inside them;
        /// a first part starting with "/" (an absolute Unix path) keeps that leading "/".
        /// </summary>
        /// <param name="list">The path parts.</param>
        /// <returns>The combined path.</returns>
        public static string Combine(params string[] list)
        {
            string result = list != null && list.Length > 0 && list[0] != null && list[0].StartsWith("/") ? "/" : "";
            // The capturing groups make Regex.Split return the separators as items too, which is
            // why the loop filters out backslash and slash tokens as well as empty ones.
            string pattern = @"(\\)|(/)";
            Boolean first = true;

            Regex regex = new Regex(pattern);

            if (list != null)
            {
                for (int index = 0; index < list.Length; index++)
                {
                    String part = list[index];
                    if (!string.IsNullOrEmpty(part))
                    {
                        String[] pieces = regex.Split(part);
                        foreach (string s in pieces)
                        {
                            if (string.Compare(s, @"\") != 0
                                && string.Compare(s, "/") != 0
                                && !string.IsNullOrEmpty(s))
                            {
                                // A separator is added only between kept pieces, so trailing
                                // slashes vanish, and leading ones too but for the "/" a Unix
                                // path keeps. C:\Tools\ and x.exe give C:/Tools/x.exe, a UNC
                                // path \\server\share gives server/share, /opt/ and x.exe give
                                // /opt/x.exe, and a null list or only empty parts give an empty
                                // string.
                                if (first)
                                {
                                    result += s;
                                    first = false;
                                }
                                else
                                {
                                    result += "/" + s;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
    }
}
