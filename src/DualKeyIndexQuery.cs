/*
 * Adds two-part key filters to an index query. Each method converts both values with
 * ToPrimitiveType and passes them as a two-element array to Compare on the named index, adding the
 * predicate to the inherited filter list.
 */
using DraleRel.shared.Models.Storage;
using DraleRel.utils;

namespace DraleRel
{
	internal class DualKeyIndexQuery<T, I1, I2> : IndexQuery<T, I1> where T : DBEntity
	{
		/// <summary>
		/// Keeps its own copies of the table and index name because the base class keeps those
		/// fields private.
		/// </summary>
		TypedDbTable<T> _table;
		string index;

        public DualKeyIndexQuery(TypedDbTable<T> table, string indexName, System.Threading.ReaderWriterLockSlim tableLock) : base(table, indexName, tableLock)
        {
            _table = table;
            index = indexName;
        }

		/// <summary>
		/// Matches entries whose two-part index equals both values.
		/// </summary>
		public DualKeyIndexQuery<T, I1, I2> Key(I1 val1, I2 val2)
		{
			var v1 = new object[] { MiscUtils.ToPrimitiveType(val1), MiscUtils.ToPrimitiveType(val2) };
			this.addToQuery(v => v.Value.Compare(index, v1, ComparisonResult.Equal));
			return this;
		}

		public DualKeyIndexQuery<T, I1, I2> GreaterThan(I1 val1, I2 val2, bool orEqual = false)
		{
			var v1 = new object[] { MiscUtils.ToPrimitiveType(val1), MiscUtils.ToPrimitiveType(val2) };
			var op = orEqual ? ComparisonResult.GreaterOr : ComparisonResult.More;
			this.addToQuery(v => v.Value.Compare(index, v1, op));
			return this;
		}

		public DualKeyIndexQuery<T, I1, I2> LessThan(I1 val1, I2 val2, bool orEqual = false)
		{
			var v1 = new object[] { MiscUtils.ToPrimitiveType(val1), MiscUtils.ToPrimitiveType(val2) };
			var op = orEqual ? ComparisonResult.LessOr : ComparisonResult.LessThan;
			this.addToQuery(v => v.Value.Compare(index, v1, op));
			return this;
		}
	}
}
