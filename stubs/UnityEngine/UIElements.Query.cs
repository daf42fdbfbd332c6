// Stands in for Unity: element queries (UnityEngine.UIElements.UQuery). Not the engine; only what Torlavex calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public struct UQueryBuilder<T> : IEnumerable<T> where T : VisualElement
    {
        readonly VisualElement m_Root;
        readonly List<Func<VisualElement, bool>> m_Tests;
        readonly List<Func<T, bool>> m_Where;

        internal UQueryBuilder(VisualElement root, List<Func<VisualElement, bool>> tests, List<Func<T, bool>> where)
        {
            m_Root = root; m_Tests = tests ?? new List<Func<VisualElement, bool>>(); m_Where = where ?? new List<Func<T, bool>>();
        }

        public UQueryBuilder(VisualElement visualElement) : this(visualElement, null, null) { }

        UQueryBuilder<T> With(Func<VisualElement, bool> test) => new UQueryBuilder<T>(m_Root, new List<Func<VisualElement, bool>>(m_Tests) { test }, m_Where);

        public UQueryBuilder<T> Name(string name) => With(e => e.name == name);
        public UQueryBuilder<T> Class(string classname) => With(e => e.ClassListContains(classname));
        public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate) => new UQueryBuilder<T>(m_Root, m_Tests, new List<Func<T, bool>>(m_Where) { selectorPredicate });
        public UQueryBuilder<T2> OfType<T2>(string name = null, params string[] classes) where T2 : VisualElement
        {
            var tests = new List<Func<VisualElement, bool>>(m_Tests);
            var where = m_Where;
            tests.Add(e => e is T t && where.All(w => w(t)));
            return new UQueryBuilder<T2>(m_Root, tests, null).Filter(name, classes);
        }
        public UQueryBuilder<T> Visible() => With(e => e.visible);
        public UQueryBuilder<T> Enabled() => With(e => e.enabledInHierarchy);

        internal UQueryBuilder<T> Filter(string name, string[] classes)
        {
            var q = this;
            if (name != null) q = q.Name(name);
            if (classes != null) foreach (var c in classes) if (c != null) q = q.Class(c);
            return q;
        }

        IEnumerable<T> Matches()
        {
            if (m_Root == null) yield break;
            var stack = new Stack<VisualElement>();
            stack.Push(m_Root);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                if (e is T t && m_Tests.All(test => test(e)) && m_Where.All(w => w(t))) yield return t;
                var kids = e.ChildList;
                for (int i = kids.Count - 1; i >= 0; i--) stack.Push(kids[i]);
            }
        }

        public T First() => Matches().FirstOrDefault();
        public T Last() => Matches().LastOrDefault();
        public T AtIndex(int index) => Matches().ElementAtOrDefault(index);
        public List<T> ToList() => Matches().ToList();
        public void ToList(List<T> results) => results.AddRange(Matches());
        public void ForEach(Action<T> funcCall) { foreach (var e in Matches().ToList()) funcCall(e); }
        public List<T2> ForEach<T2>(Func<T, T2> funcCall) => Matches().ToList().Select(funcCall).ToList();
        public void ForEach<T2>(List<T2> result, Func<T, T2> funcCall) => result.AddRange(Matches().ToList().Select(funcCall));
        public UQueryState<T> Build() => new UQueryState<T>(Matches);
        public IEnumerator<T> GetEnumerator() => Matches().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class UQueryState<T> : IEnumerable<T> where T : VisualElement
    {
        readonly Func<IEnumerable<T>> m_Run;
        internal UQueryState(Func<IEnumerable<T>> run) { m_Run = run; }
        public T First() => m_Run().FirstOrDefault();
        public T Last() => m_Run().LastOrDefault();
        public T AtIndex(int index) => m_Run().ElementAtOrDefault(index);
        public List<T> ToList() => m_Run().ToList();
        public void ToList(List<T> results) => results.AddRange(m_Run());
        public void ForEach(Action<T> funcCall) { foreach (var e in m_Run().ToList()) funcCall(e); }
        public IEnumerator<T> GetEnumerator() => m_Run().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // The name-and-one-class forms are also instance members, so a call such as Q<Button>("name", null),
    // which the game makes, binds to them instead of being ambiguous with the params form.
    public partial class VisualElement
    {
        public VisualElement Q(string name = null, string className = null) => UQueryExtensions.Q(this, name, className);
        public T Q<T>(string name = null, string className = null) where T : VisualElement => UQueryExtensions.Q<T>(this, name, className);
        public UQueryBuilder<VisualElement> Query(string name = null, string className = null) => UQueryExtensions.Query(this, name, className);
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement => UQueryExtensions.Query<T>(this, name, className);
    }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes).First();
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className).First();
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement => e.Query<T>(name, classes).First();
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => e.Query<T>(name, className).First();
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes);
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            return new UQueryBuilder<T>(e).Filter(name, classes);
        }
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            return new UQueryBuilder<T>(e).Filter(name, className == null ? null : new[] { className });
        }
        public static UQueryBuilder<VisualElement> Query(this VisualElement e) => e.Query<VisualElement>();
    }
}
