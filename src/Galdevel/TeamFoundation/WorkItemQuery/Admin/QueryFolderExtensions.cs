/*
 * Walks or builds a query-folder hierarchy from a slash-separated path, matching each segment
 * against child names case-insensitively. The public methods check their arguments, split the path
 * on '/', and pass the segments to recursive private overloads that move one segment deeper per
 * folder level.
 */
using System;

using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Galdevel.TeamFoundation.WorkItemQuery.Admin
{
  public static class QueryFolderExtensions
  {
    public static QueryFolder CreateFolder(this QueryFolder source, string folderPath)
    {
      if (source == null)
        throw new ArgumentNullException("source");
      if (folderPath == null)
        throw new ArgumentNullException("folderPath");

      if (folderPath.Length == 0)
        return source;

      return CreateFolder(source, folderPath.Split(new char[] { '/' }), 0);
    }

    public static QueryItem Find(this QueryFolder source, string valuePath)
    {
      if (source == null)
        throw new ArgumentNullException("source");
      if (valuePath == null)
        throw new ArgumentNullException("valuePath");

      return Find(source, valuePath.Split(new char[] { '/' }), 0);
    }

    /// <summary>
    /// Descends while segments match existing children. At the first segment with no match it
    /// creates that folder and every remaining one, each nested in the previous one, and returns
    /// the deepest. A matching child is cast to QueryFolder, which throws if that child is a query.
    /// </summary>
    private static QueryFolder CreateFolder(QueryFolder source, string[] path, int pos)
    {
      foreach (QueryItem item in source)
      {
        if (String.Compare(item.Name, path[pos], true) == 0)
        {
          if (pos == path.Length - 1)
            return (QueryFolder)item;
          else
            return CreateFolder((QueryFolder)item, path, pos + 1);
        }
      }

      QueryFolder parent = source;
      for (int i = pos; i < path.Length; i++)
        parent = new QueryFolder(path[i], parent);
      return parent;
    }

    /// <summary>
    /// Returns null when a segment has no match, or when a segment before the last names a query.
    /// </summary>
    private static QueryItem Find(QueryFolder source, string[] path, int pos)
    {
      foreach (QueryItem item in source)
      {
        if (String.Compare(item.Name, path[pos], true) == 0)
        {
          if (pos == path.Length - 1)
            return item;
          else
          {
            if (item is QueryFolder)
              return Find((QueryFolder)item, path, pos + 1);
            else
              return null;
          }
        }
      }
      return null;
    }
  }
}
