/*
 * Collects the result of one asynchronous control-channel request. CreateRequest gives out a
 * callback; when it is called, it stores a copy of the outcome and signals an event. GetResult
 * then takes the stored result once and clears it. All access to the stored result goes through
 * one lock, so the callback and the readers can run on different threads.
 */
using System;
using System.Threading;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelRequestHandler : IControlChannelRequestHandler
{
	private readonly string _debugName;
	/// <summary>
	/// Holds only the latest result; a second callback before GetResult overwrites the first. It is
	/// null both before any result and after GetResult has taken one.
	/// </summary>
	private AsyncRequestResult<bool> _result;
	private readonly object _requestLock = new object();
	private readonly AutoResetEvent _waitForResult = new(false);

	public ControlChannelRequestHandler(string debugName)
	{
		_debugName = debugName;
	}

	public Action<AsyncRequestResult<bool>, string> CreateRequest()
	{
		return CollectResult;
	}

	private void CollectResult(AsyncRequestResult<bool> requestResult, string requesterName)
	{
		lock (_requestLock)
		{
			Log.Trace(_debugName.CreateCallerLog($"Collected result for '{requesterName}' with result '{requestResult.Result}' and exception '{requestResult.Exception}'."));
			if (!requestResult.Result)
			{
				Log.Debug(_debugName.CreateCallerLog($"Request for '{requesterName}' failed with exception '{requestResult.Exception}'."));
			}

			_result = new AsyncRequestResult<bool>(requestResult.Result, requestResult.Exception);
			_waitForResult.Set();
		}
	}

	/// <summary>
	/// Takes the result and clears it, so a second call returns false until a new callback arrives.
	/// A stored exception is rethrown in place of returning. With no result at all, it returns
	/// false.
	/// </summary>
	public bool GetResult()
	{
		lock (_requestLock)
		{
			var result = _result;
			_result = null;

			if (result?.Exception != null)
			{
				throw result.Exception;
			}

			return result?.Result ?? false;
		}
	}

	public bool ResultCollected()
	{
		lock (_requestLock)
		{
			return _result != null;
		}
	}
}
