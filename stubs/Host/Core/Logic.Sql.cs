// Stand-in for the host's part query model (QUADATO.Harness.Core.Logic): clauses, terms, expressions and their in-memory evaluation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.Core.Logic
{
    public enum Operator { And, Or }

    public enum Comparation
    {
        Equal, StricltyEqual, NotApplicable, NotEqual, LIKE, NOT_LIKE, LIKE_PATTERN, LIKE_CASE_SENS,
        LESS, LESS_THAN, LESS_EQUAL, LESS_EQUAL_THAN, GREATER, GREATER_THAN, GREATER_EQUAL, GREATER_EQUAL_THAN
    }

    /// <summary>One condition: a property (definition and value) compared with a part's value.</summary>
    public partial class Clause
    {
        public Clause(Property property, Comparation comparation) { Property = property; Comparation = comparation; }
        public Property Property { get; set; }
        public Comparation Comparation { get; set; }

        public bool Matches(GenericPart part)
        {
            var name = Property.PropDef.Name;
            var cond = Property.ValueHolder;
            string str = name == FLEX_PROPERTY.PartName.ToString() ? part.Name : part.Properties[name]?.ValueHolder?.StrVal;
            double num = part.Properties[name]?.ValueHolder?.NumVal ?? 0;
            switch (Comparation)
            {
                case Comparation.LIKE: case Comparation.Equal: case Comparation.StricltyEqual: case Comparation.NotApplicable:
                    return string.Equals(str, cond.StrVal, StringComparison.OrdinalIgnoreCase);
                case Comparation.LIKE_CASE_SENS: return str == cond.StrVal;
                case Comparation.NOT_LIKE: case Comparation.NotEqual: return !string.Equals(str, cond.StrVal, StringComparison.OrdinalIgnoreCase);
                case Comparation.LIKE_PATTERN: return str != null && str.IndexOf(cond.StrVal ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
                case Comparation.LESS: case Comparation.LESS_THAN: return num < cond.NumVal;
                case Comparation.LESS_EQUAL: case Comparation.LESS_EQUAL_THAN: return num <= cond.NumVal;
                case Comparation.GREATER: case Comparation.GREATER_THAN: return num > cond.NumVal;
                default: return num >= cond.NumVal;
            }
        }
    }

    /// <summary>Clauses joined by one operator.</summary>
    public partial class Term : IEnumerable<Clause>
    {
        private readonly List<Clause> _clauses = new List<Clause>();
        public Term(Operator op) { Operator = op; }
        public Operator Operator { get; }
        public IEnumerable<Clause> Iterator { get { return _clauses; } }
        public int Count { get { return _clauses.Count; } }
        public void Add(Clause clause) { _clauses.Add(clause); }
        public bool Matches(GenericPart part) { return Operator == Operator.And ? _clauses.All(c => c.Matches(part)) : _clauses.Any(c => c.Matches(part)); }
        public IEnumerator<Clause> GetEnumerator() { return _clauses.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Terms joined by one operator; an empty expression matches every part.</summary>
    public partial class Expression : IEnumerable<Term>
    {
        private readonly List<Term> _terms = new List<Term>();
        public Expression(Operator op) { Operator = op; }
        public Operator Operator { get; }
        public void Add(Term term) { _terms.Add(term); }
        public bool Matches(GenericPart part)
        {
            if (_terms.Count == 0) return true;
            return Operator == Operator.And ? _terms.All(t => t.Matches(part)) : _terms.Any(t => t.Matches(part));
        }
        public IEnumerator<Term> GetEnumerator() { return _terms.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class PartQueryExpression : Expression
    {
        public PartQueryExpression(Operator op = Operator.And) : base(op) { }
        public bool IsValid() { return this.All(t => t.Count > 0); }
        public PartQueryExpression WithFilteredCategories() { return this; }
    }

    public static partial class QueryExtensions
    {
        public static List<GenericPart> FilterParts(this IEnumerable<GenericPart> parts, Expression expression)
        {
            return parts.Where(p => p != null && expression.Matches(p)).ToList();
        }
    }
}
