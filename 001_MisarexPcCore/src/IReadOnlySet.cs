#if NETFRAMEWORK
namespace System.Collections.Generic;

/// <summary>net48 에 없는 IReadOnlySet — 판정이 부르는 Contains 만.</summary>
public interface IReadOnlySet<T> : IReadOnlyCollection<T>
{
    bool Contains(T item);
}

/// <summary>IReadOnlySet 을 구현하는 HashSet.</summary>
public sealed class ReadOnlySetHashSet<T> : HashSet<T>, IReadOnlySet<T>
{
    public ReadOnlySetHashSet(IEnumerable<T> items) : base(items) { }
}
#endif
