/*
 * Base for models that hold a namespace, a log and a lock-guarded initialized flag.
 */
using System;

namespace DraleRel.shared.Models
{
	internal abstract class ModelBase
	{
		protected bool m_initialized;
		protected object m_lock = new object();
		protected IDiagnosticLog m_log;
		protected string m_nameSpace;

		protected abstract void SetupLog();

		public ModelBase(String nameSpace)
		{
			m_nameSpace = nameSpace;
			// Runs before the derived constructor body, so overrides may use m_nameSpace but not
			// state that body sets.
			SetupLog();
		}

		protected bool IsInitialized
		{
			get
			{
				lock (m_lock)
				{
					return m_initialized;
				}
			}
			set
			{
				lock (m_lock)
				{
					m_initialized = value;
				}
			}
		}
	}
}
