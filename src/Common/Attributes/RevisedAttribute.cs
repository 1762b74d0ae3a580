using System;
using Kiwi.Client.Common.Attributes.Enums;

namespace Kiwi.Client.Common.Attributes
{
    /// <summary>
    /// Marks a method that is due for a revision: why, by whom and since when.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RevisedAttribute : Attribute
    {
        public RevisionCondition Condition { get; }
        public string Comment { get; }
        public Author Author { get; }
        public string Date { get; }

        public RevisedAttribute(RevisionCondition condition, string comment, Author author, string date)
        {
            Condition = condition;
            Comment = comment;
            Author = author;
            Date = date;
        }
    }
}
