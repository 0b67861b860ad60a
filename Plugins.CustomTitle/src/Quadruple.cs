/*
 * A generic four-value holder with value-based equality. It follows the same pattern as Pair,
 * extended to four readonly components set only by the constructor. Equals requires all four
 * components to match under their default EqualityComparer. GetHashCode folds all four hashes in
 * order. ToString formats the four components' strings with a looked-up format string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Quadruple<T0, T1, T2, T3>
{
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly T0 first;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly T1 second;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly T2 third;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly T3 fourth;

  public T0 First => first;

  public T1 Second => second;

  public T2 Third => third;

  public T3 Fourth => fourth;

  [DebuggerHidden]
  public Quadruple(T0 first, T1 second, T2 third, T3 fourth)
  {
    this.first = first;
    this.second = second;
    this.third = third;
    this.fourth = fourth;
  }

  [DebuggerHidden]
  public override bool Equals(object obj)
  {
    Quadruple<T0, T1, T2, T3> other = obj as Quadruple<T0, T1, T2, T3>;
    // With no operator overload, == compares references, so passing the same instance skips the
    // component checks. Null and other types become null through `as`.
    if (this == other)
      return Constants.fa(1) != 0;
    // The components are compared in order, and the && chain stops at the first mismatch, so later
    // comparers are not called.
    if (other != null
        && EqualityComparer<T0>.Default.Equals(first, other.first)
        && EqualityComparer<T1>.Default.Equals(second, other.second)
        && EqualityComparer<T2>.Default.Equals(third, other.third))
      return EqualityComparer<T3>.Default.Equals(fourth, other.fourth);
    return Constants.fa(0) != 0;
  }

  [DebuggerHidden]
  public override int GetHashCode()
  {
    // The same multiply-then-add step is repeated once per component, so the order of components
    // affects the hash. Overflow wraps in the default unchecked context.
    return (((Constants.fa(5) * Constants.fa(3) + EqualityComparer<T0>.Default.GetHashCode(first)) * Constants.fa(3) + EqualityComparer<T1>.Default.GetHashCode(second)) * Constants.fa(3) + EqualityComparer<T2>.Default.GetHashCode(third)) * Constants.fa(3) + EqualityComparer<T3>.Default.GetHashCode(fourth);
  }

  [DebuggerHidden]
  public override string ToString()
  {
    object[] args = new object[Constants.fa(6)];
    // Each component goes into the slot given by its index constant. Null components stay null,
    // and string.Format renders them as empty text.
    args[Constants.fa(0)] = first != null ? first.ToString() : null;
    args[Constants.fa(1)] = second != null ? second.ToString() : null;
    args[Constants.fa(4)] = third != null ? third.ToString() : null;
    args[Constants.fa(7)] = fourth != null ? fourth.ToString() : null;
    return string.Format((IFormatProvider) null, StringDecryptor.Lookup(23457), args);
  }
}
