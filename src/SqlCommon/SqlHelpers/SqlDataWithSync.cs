/*
 * A SqlData row that holds callbacks and, when DoSynchronization is called, invokes them with
 * itself.
 */
using System;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
    public class SqlDataWithSync : SqlData
    {
        private event Action<SqlData> _sync;

        public Action<SqlData> Synchronize
        {
            get => _sync;
            // Assigning adds a handler instead of replacing, so handlers pile up over assignments.
            set => _sync += value;
        }

        public void DoSynchronization()
        {
            OnSynchronize(this);
        }

        protected virtual void OnSynchronize(SqlData data)
        {
            _sync?.Invoke(data);
        }
    }
}
