// Stand-in for the host's part query model (QUADATO.Harness.Core.Logic): clauses, terms and
// expressions, evaluated against a part's properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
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

    /// <summary>One comparison: the part's value of Property.PropDef against Property's value.</summary>
    public partial class Clause
    {
        public Clause(Property property, Comparation comparation = Comparation.Equal) { Property = property; Comparation = comparation; }
        public Property Property { get; set; }
        public Comparation Comparation { get; set; }

        /// <summary>A value's text; a value without one is its number.</summary>
        private static string Text(ValueHolder v) { return string.IsNullOrEmpty(v.StrVal) ? v.NumVal.ToString(CultureInfo.InvariantCulture) : v.StrVal; }

        public bool Evaluate(IEnumerable<Property> properties)
        {
            var p = properties.FirstOrDefault(x => x != null && x.PropDef.Name == Property.PropDef.Name);
            bool negated = Comparation == Comparation.NotEqual || Comparation == Comparation.NOT_LIKE;
            if (p == null)
                return negated;
            string a = Text(p.ValueHolder), b = Text(Property.ValueHolder);
            double x1, x2;
            bool numeric = double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x1) & double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out x2);
            int cmp = numeric ? x1.CompareTo(x2) : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            switch (Comparation)
            {
                case Comparation.NotEqual: case Comparation.NOT_LIKE: return cmp != 0;
                case Comparation.LIKE_CASE_SENS: return a == b;
                case Comparation.LIKE_PATTERN: return a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0;
                case Comparation.LESS: case Comparation.LESS_THAN: return cmp < 0;
                case Comparation.LESS_EQUAL: case Comparation.LESS_EQUAL_THAN: return cmp <= 0;
                case Comparation.GREATER: case Comparation.GREATER_THAN: return cmp > 0;
                case Comparation.GREATER_EQUAL: case Comparation.GREATER_EQUAL_THAN: return cmp >= 0;
                default: return cmp == 0;
            }
        }

        /// <summary>Evaluates against the part's properties; the part name counts as the PartName property.</summary>
        public bool Matches(GenericPart part)
        {
            var name = new Property(new PropDef(FLEX_PROPERTY.PartName.ToString()), new ValueHolder(part.Name));
            return Evaluate(part.Properties.Values.Concat(new[] { name }));
        }
    }

    /// <summary>Clauses joined by one operator (And by default); an empty term holds.</summary>
    public partial class Term : List<Clause>
    {
        public Term() { }
        public Term(Operator op) { Operator = op; }
        public Term(IEnumerable<Clause> clauses, Operator op = Operator.And) : base(clauses) { Operator = op; }
        public Operator Operator { get; }
        public IEnumerable<Clause> Iterator { get { return this; } }

        public bool Evaluate(IEnumerable<Property> properties)
        {
            var props = properties.ToList();
            if (Count == 0) return true;
            return Operator == Operator.And ? this.All(c => c.Evaluate(props)) : this.Any(c => c.Evaluate(props));
        }

        public bool Matches(GenericPart part) { return Count == 0 || (Operator == Operator.And ? this.All(c => c.Matches(part)) : this.Any(c => c.Matches(part))); }
    }

    /// <summary>Terms of which one must hold (none given: all pass).</summary>
    public partial class TermList : List<Term>
    {
        public TermList() { }
        public TermList(IEnumerable<Term> terms) : base(terms) { }
        public bool Evaluate(Property[] properties) { return Count == 0 || this.Any(t => t.Evaluate(properties)); }
    }

    /// <summary>Terms joined by one operator; an empty expression matches every part.</summary>
    public partial class Expression : IEnumerable<Term>
    {
        private readonly List<Term> _terms = new List<Term>();
        public Expression(Operator op) { Operator = op; }
        public Operator Operator { get; }
        public virtual void Add(Term term) { _terms.Add(term); }
        protected virtual IEnumerable<Term> Terms { get { return _terms; } }

        public bool Matches(GenericPart part)
        {
            var terms = Terms.ToList();
            if (terms.Count == 0) return true;
            return Operator == Operator.And ? terms.All(t => t.Matches(part)) : terms.Any(t => t.Matches(part));
        }

        public IEnumerator<Term> GetEnumerator() { return Terms.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// A part query: property terms of which one must hold, and a category term on PART_TYPE that
    /// must hold too. Enumerated, it gives each property term with the category clauses added
    /// (joined by Or).
    /// </summary>
    public partial class PartQueryExpression : Expression
    {
        public PartQueryExpression() : base(Operator.Or) { }
        public TermList PropertyPart { get; set; } = new TermList();
        public Term CategoryPart { get; set; } = new Term();

        public override void Add(Term term) { PropertyPart.Add(term); }

        protected override IEnumerable<Term> Terms
        {
            get
            {
                if (PropertyPart.Count == 0)
                    return CategoryPart.Count == 0 ? new Term[0] : new[] { new Term(CategoryPart) };
                return PropertyPart.Select(t => new Term(t.Concat(CategoryPart)));
            }
        }

        public bool IsValid() { return PropertyPart.All(t => t != null); }

        /// <summary>A copy without empty terms or clauses.</summary>
        public PartQueryExpression WithFilteredCategories()
        {
            return new PartQueryExpression
            {
                PropertyPart = new TermList(PropertyPart.Where(t => t != null && t.Count > 0).Select(t => new Term(t.Where(c => c != null), t.Operator))),
                CategoryPart = new Term(CategoryPart?.Where(c => c != null) ?? Enumerable.Empty<Clause>()),
            };
        }
    }

    public static partial class QueryExtensions
    {
        public static List<GenericPart> FilterParts(this IEnumerable<GenericPart> parts, Expression expression)
        {
            return parts.Where(p => p != null && expression.Matches(p)).ToList();
        }
    }
}
