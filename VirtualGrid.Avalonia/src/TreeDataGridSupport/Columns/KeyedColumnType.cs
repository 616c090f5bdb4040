/*
 * A column type whose Key is the type argument TKey rather than its runtime type, so all
 * subclasses sharing one marker report the same key.
 */
using System;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Columns;


public class KeyedColumnType<TKey> : CustomColumnType<TKey>
{
    public override Type Key => typeof(TKey);
}
