/*
 * Runs filtered, sorted lookups over one named index of a table. Key, GreaterThan and LessThan add
 * predicates that call each container's Compare on that index, after a built-in first predicate
 * that drops deleted entries. execute scans every table entry under the shared read lock, keeps
 * the entries that pass every predicate, sorts them with IndexComparer, applies take and caches
 * their keys. It runs again only after a new predicate is added. Count, ToIdList and ToList all
 * read that cache, and ToList loads each key through the table, which returns copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DraleRel.shared.Models.Storage;
using DraleRel.utils;

namespace DraleRel
{
	internal class IndexQuery<T, I1> where T : DBEntity
	{
		TypedDbTable<T> _table;
		string index;
		List<Func<KeyValuePair<object, DBObjectContainer>, bool>> queryList = new List<Func<KeyValuePair<object, DBObjectContainer>, bool>>
		{
			//we don't return deleted elements
			t => (!t.Value.Header.Deleted),
		};
		List<object> machingKeys;

		IndexComparer comparer;

		/// <summary>
		/// A value of -1 means no limit.
		/// </summary>
		public int take = -1;

		public void addToQuery(Func<KeyValuePair<object, DBObjectContainer>, bool> expr)
		{
			queryList.Add(expr);
			updateQuery = true;
		}

		bool updateQuery = true;
		System.Threading.ReaderWriterLockSlim tableLock;
		/// <summary>
		/// Cached keys are reused until addToQuery marks them stale.
		/// </summary>
		public void execute()
		{
			if (!updateQuery)
			{
				return;
			}
			tableLock.EnterReadLock();
			try
			{
				var query = new List<KeyValuePair<object, DBObjectContainer>>();

				foreach (var curr in _table.table)
				{
					bool append = true;
					//we apply query
					foreach (var exp in queryList)
					{
						// Predicates are combined with AND; the first one that returns false skips
						// the entry.
						if (!exp(curr))
						{
							append = false;
							break;
						}
					}

					if (append)
					{
						query.Add(curr);
					}
				}

				if (take > -1)
				{
					machingKeys = query.OrderBy(v => v, comparer).Take(take).Select(v => v.Key).ToList();
				}
				else
				{
					machingKeys = query.OrderBy(v => v, comparer).Select(v => v.Key).ToList();
				}
			}
			finally
			{
				tableLock.ExitReadLock();
			}
			updateQuery = false;
		}

		public IndexQuery(TypedDbTable<T> table, string indexName, System.Threading.ReaderWriterLockSlim tableLock)
		{
			_table = table;
			index = indexName;
			comparer = new IndexComparer(indexName);
			this.tableLock = tableLock;
		}

		public IndexQuery<T, I1> Key(I1 val)
		{
			// The converted value is wrapped in an array, the same form Compare takes for two-part
			// keys.
			var v1 = new object[] { MiscUtils.ToPrimitiveType(val) };
			addToQuery(v => v.Value.Compare(index, v1, ComparisonResult.Equal));
			return this;
		}

		public int Count()
		{
			execute();
			return machingKeys.Count;
		}

		public Task<int> CountAsync()
		{
			return Task.Run(() => Count());
		}

		public List<K> ToIdList<K>()
		{
			execute();
			return machingKeys.Select(v => (K)v).ToList();
		}

		/// <summary>
		/// If the query has already run, the cached keys are trimmed directly; otherwise take is
		/// applied when execute next runs.
		/// </summary>
		public IndexQuery<T, I1> Take(int count)
		{
			take = count;
			if (!updateQuery)
			{
				machingKeys = machingKeys.Take(take).ToList();//We don't want to execute query again
			}
			else
			{
				updateQuery = true;
			}
			return this;
		}

		public IndexQuery<T, I1> GreaterThan(I1 val, bool orEqual = false)
		{
			var v1 = new object[] { MiscUtils.ToPrimitiveType(val) };
			var op = orEqual ? ComparisonResult.GreaterOr : ComparisonResult.More;
			addToQuery(v => v.Value.Compare(index, v1, op));
			return this;
		}

		public IndexQuery<T, I1> LessThan(I1 val, bool orEqual = false)
		{
			var v1 = new object[] { MiscUtils.ToPrimitiveType(val) };
			var op = orEqual ? ComparisonResult.LessOr : ComparisonResult.LessThan;
			addToQuery(v => v.Value.Compare(index, v1, op));
			return this;
		}

		public IEnumerable<TResult> Select<TResult>(Func<T, TResult> selector)
		{
			return ToList().Select(selector);
		}

		public List<T> ToList()
		{
			execute();
			return machingKeys.Select(v => _table.LoadByKey(v)).ToList();
		}


		public Task<List<T>> ToListAsync()
		{
			return Task.Run(() => ToList());
		}
	}
}
