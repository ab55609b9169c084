/*
 * Runs a caller's function under an audit entry, with an optional error callback set through
 * chained calls beforehand. Without an audit service, each run method calls the function directly;
 * otherwise it hands the entry, the function and a callback to the service. CloseStudyOnError and
 * SetErrorAction overwrite the same stored callback, so the last call wins.
 */
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using System;

namespace Pelmemex.Blackberry.Helpers
{
	public class AuditEntryBuilder
	{
		private readonly AuditEntry _auditEntry;
		private readonly IAuditService _auditService;
		private Action _errorAction;

		public AuditEntryBuilder(AuditEntry auditEntry, IAuditService auditService)
		{
			this._auditEntry = auditEntry;
			this._auditService = auditService;
			this._errorAction = null;
		}

		public AuditEntryBuilder CloseStudyOnError(IStudyData study)
		{
			// The lambda captures the study, so closing happens later, only if the audit service
			// invokes the error action.
			_errorAction = () => { study.CloseStudy(); };
			return this;
		}

		public AuditEntryBuilder SetErrorAction(Action errorAction = null)
		{
			_errorAction = errorAction;
			return this;
		}

		public T Execute<T>(Func<T> action = null)
		{
			if (this._auditService == null)
			{
				return action();
			}

			return this._auditService.Execute<T>(_auditEntry, action, _errorAction);
		}

		public T ExecuteSave<T>(Func<T> action = null)
		{
			if (this._auditService == null)
			{
				return action();
			}
			return this._auditService.ExecuteSave<T>(_auditEntry, action, _errorAction);
		}

		public T ExecuteWithDoneLogMessage<T>(string LogDoneMessage = "", Func<T> action = null)
        {
			if (this._auditService == null)
			{
				return action();
			}

            return this._auditService.ExecuteWithDoneLogMessage<T>(_auditEntry, action, _errorAction, LogDoneMessage);
		}

		public void Execute(Func<object> action = null)
		{
			if (this._auditService == null)
			{
				if (action != null) action();
			}
			else
			{
				// With a service but no entry, the action is not run at all.
				if (_auditEntry != null)
				{
					_ = this._auditService.Execute<object>(_auditEntry, action, _errorAction);
				}
			}

		}

		public void Execute(Action action, Action errorAction = null)
		{
			if (this._auditService == null)
			{
				action?.Invoke();
			}
			else
			{
				// Wraps the Action as a function returning null to reuse the generic call, passing
				// this method's errorAction rather than the stored one.
				_ = this._auditService.Execute<object>(_auditEntry, () =>
				{
					action?.Invoke();
					return null;
				}, errorAction);
			}
		}
	}

}
