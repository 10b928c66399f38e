// Stand-in for the host's part query expressions (QUADATO.Harness.Core.Logic): terms of clauses evaluated against a part's properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.Core.Logic
{
    public enum ClauseOperator { Equal, NotEqual, Contains, Less, Greater }

    /// <summary>One comparison: the part's value of Property.PropDef against Property's value.</summary>
    public partial class Clause
    {
        public Clause(Property property, ClauseOperator op = ClauseOperator.Equal) { Property = property; Operator = op; }
        public Property Property { get; }
        public ClauseOperator Operator { get; }

        /// <summary>A value's text; a value without one is its number.</summary>
        private static string Text(ValueHolder v) { return string.IsNullOrEmpty(v.StrVal) ? v.NumVal.ToString(CultureInfo.InvariantCulture) : v.StrVal; }

        public bool Evaluate(IEnumerable<Property> properties)
        {
            var p = properties.FirstOrDefault(x => x != null && x.PropDef.Name == Property.PropDef.Name);
            if (p == null)
                return Operator == ClauseOperator.NotEqual;
            string a = Text(p.ValueHolder), b = Text(Property.ValueHolder);
            double x1, x2;
            bool numeric = double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x1) & double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out x2);
            int cmp = numeric ? x1.CompareTo(x2) : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            switch (Operator)
            {
                case ClauseOperator.Equal: return cmp == 0;
                case ClauseOperator.NotEqual: return cmp != 0;
                case ClauseOperator.Contains: return a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0;
                case ClauseOperator.Less: return cmp < 0;
                default: return cmp > 0;
            }
        }
    }

    /// <summary>Clauses that must all hold (an empty term holds).</summary>
    public partial class Term : List<Clause>
    {
        public Term() { }
        public Term(IEnumerable<Clause> clauses) : base(clauses) { }
        public bool Evaluate(IEnumerable<Property> properties) { var props = properties.ToList(); return this.All(c => c.Evaluate(props)); }
    }

    /// <summary>Terms of which one must hold (none given: all parts pass).</summary>
    public partial class TermList : List<Term>
    {
        public TermList() { }
        public TermList(IEnumerable<Term> terms) : base(terms) { }
        public bool Evaluate(Property[] properties) { return Count == 0 || this.Any(t => t.Evaluate(properties)); }
    }

    /// <summary>A part query: property terms (any of them) and a category term on PART_TYPE.</summary>
    public partial class PartQueryExpression
    {
        public TermList PropertyPart { get; set; } = new TermList();
        public Term CategoryPart { get; set; } = new Term();

        /// <summary>A copy without empty terms or clauses.</summary>
        public PartQueryExpression WithFilteredCategories()
        {
            return new PartQueryExpression
            {
                PropertyPart = new TermList(PropertyPart.Where(t => t != null && t.Count > 0).Select(t => new Term(t.Where(c => c != null)))),
                CategoryPart = new Term(CategoryPart?.Where(c => c != null) ?? Enumerable.Empty<Clause>()),
            };
        }
    }
}
