/*
 * A generic two-value holder with value-based equality. Equals compares each component using its
 * default EqualityComparer. GetHashCode folds the two component hashes together with a
 * multiply-and-add step. ToString passes both components' strings to a looked-up format string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Pair<T0, T1>
{
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly T0 first;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly T1 second;

  public T0 First => first;

  public T1 Second => second;

  [DebuggerHidden]
  public Pair(T0 first, T1 second)
  {
    this.first = first;
    this.second = second;
  }

  [DebuggerHidden]
  public override bool Equals(object obj)
  {
    // `as` yields null for null or any other type, which skips the component comparison. With no
    // operator overload, == compares references.
    Pair<T0, T1> other = obj as Pair<T0, T1>;
    if (this == other)
      return Constants.fa(1) != 0;
    if (other != null && EqualityComparer<T0>.Default.Equals(first, other.first))
      return EqualityComparer<T1>.Default.Equals(second, other.second);
    return Constants.fa(0) != 0;
  }

  [DebuggerHidden]
  public override int GetHashCode()
  {
    // The running value is multiplied before each hash is added, so swapping First and Second
    // usually changes the result. The arithmetic wraps silently in the default unchecked context.
    return ((Constants.fa(2) * Constants.fa(3) + EqualityComparer<T0>.Default.GetHashCode(first)) * Constants.fa(3) + EqualityComparer<T1>.Default.GetHashCode(second));
  }

  [DebuggerHidden]
  public override string ToString()
  {
    object[] args = new object[Constants.fa(4)];
    // A null component stays null, and string.Format renders it as empty text.
    args[Constants.fa(0)] = first != null ? first.ToString() : null;
    args[Constants.fa(1)] = second != null ? second.ToString() : null;
    return string.Format((IFormatProvider) null, StringDecryptor.Lookup(23502), args);
  }
}
