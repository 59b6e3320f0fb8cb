/*
 * Collects validation issues from a DataSchemaItem tree into a flat list and lets callers step
 * through them with IEnumerator-style MoveNext and Current. AddSchemaIssues walks the tree
 * depth-first, building dotted paths from column names and adding an Issue for each item whose
 * state is neither NotValidated nor Valid. The cursor index is shared state that the constructors
 * and Reset put before the first item.
 */
namespace TF6420DBSrv.Data
{
  using System;
  using System.Linq;
  using System.Collections;
  using System.Collections.Generic;

  using DBTypeDefinition;

  public class IssueTracker : IEnumerator
  {

    public readonly List<Issue> Items = new List<Issue>();

    private int index;

    public IssueTracker()
    {
      this.Reset();
    }

    public IssueTracker(DataSchemaItem Schema)
    {
      this.AddSchemaIssues(string.Empty, Schema);
      this.Reset();
    }

    public object this[int Index]
    {
      get { return this.Items[Index]; }
      // Assigning removes the item at Index and appends the new issue at the end, so the later
      // items shift forward by one and the cursor may then point at a different item.
      set { this.Items.RemoveAt(Index); this.Items.Add((Issue)value); }
    }

    public object First()
    {
      // Throws InvalidOperationException when there are no issues.
      return this.Items.First();
    }



    public object Current
    {
      // Reset puts index before the first item, so MoveNext must be called before Current is read.
      get { return this.Items[this.index]; }
    }

    public bool MoveNext()
    {
      this.index++;
      // The first MoveNext after Reset moves to item 0, so a standard foreach-style loop sees every item.
      if (this.IsDone) return false;
      return true;
    }

    public bool IsDone
    {
      get { return this.index >= this.Items.Count(); }
    }

    public void Add(Issue Issue)
    {
      this.Items.Add(Issue);
    }

    public void Reset()
    {
      this.index = -1;
    }

    public void AddSchemaIssues(string parentPath, DataSchemaItem schema)
    {
      string currentPath = parentPath;
      // The root gets no leading dot. Example: root "Order" with child "Id" gives the path
      // Order.Id.
      if (parentPath != string.Empty)
      {
        currentPath += ".";
      }
      currentPath += schema.ColumnName;

      if (schema.ValidationState != ValidationResult.NotValidated&& schema.ValidationState != ValidationResult.Valid)
      {
        Issue issue = new Issue();
        issue.Path = currentPath;
        issue.IssueType = schema.ValidationState;
        issue.Information = schema.ValidationState.ToString("G");
        this.Items.Add(issue);
      }

      foreach (DataSchemaItem dependentSchema in schema.DependentSchemaItems)
      {
        this.AddSchemaIssues(currentPath, dependentSchema);
      }
    }
  }

  public class Issue
  {
    public Issue()
    {

    }

    public Issue(string Path, ValidationResult IssueType, string Information)
    {
      this.Path = Path;
      this.IssueType = IssueType;
      this.Information = Information;
    }

    public string Path { get; set; }
    public ValidationResult IssueType { get; set; }
    public string Information { get; set; }

    /// <summary>
    /// Gets the issue as a string.
    /// </summary>
    /// <returns>The issue conerted to string.</returns>
    public override string ToString()
    {
      return this.Path + " : " + this.Information;
    }
  }
}
