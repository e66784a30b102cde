/*
 * Tracks which debugger samplers the caller wants running and starts them through the static
 * StudioService, which SetStudioService must supply before any other call. Each Launch method
 * marks its sampler AttemptToStart and, when the service is launched and a session is open, starts
 * a 50 ms DispatcherTimer. That timer's tick opens a session if needed and retries the start until
 * the service returns 0, then marks the sampler Started and drops the timer. When the studio
 * stops, Started samplers go back to AttemptToStart and the session is restarted, and the run
 * callback then restarts their timers. Stop methods set a sampler to Off so later runs leave it
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace DataVisualizerLib
{
	/// <summary>
	/// StudioHelper
	/// 
	/// Static class to handle all Teltarex Studio 5 Extensions service requests.
	/// 
	/// Calls all the Studio 5 services to do the main tasks on the debugger.
	/// </summary>
	internal static class StudioHelper
	{
		/// <summary>
		/// Off means not wanted, AttemptToStart means wanted but not yet accepted by the service,
		/// and Started means the service's start call returned 0.
		/// </summary>
		private enum SamplingState
		{
			Off,
			AttemptToStart,
			Started
		};
		/// <summary>
		/// Set only when the service's StartSession succeeds and cleared by Reset and OnStudioStop;
		/// every tick handler checks it before trying a sampler start.
		/// </summary>
		private static bool _sessionStarted = false;
		/// <summary>
		/// Null until SetStudioService is called, and every other method dereferences it without a
		/// check.
		/// </summary>
		public static IStudioService StudioService = null;

		/// <summary>
		/// There is at most one retry timer per sampler kind: each Start...Timer method stops and
		/// replaces the previous one, and a successful tick stops and nulls it.
		/// </summary>
		private static DispatcherTimer _attemptToStartPCSamplerTimer;
		private static DispatcherTimer _attemptToStartSPSamplerTimer;
		private static DispatcherTimer _attemptToStartSleepMonitorSamplerTimer;
		private static DispatcherTimer _attemptToStartOcdMessageSamplerTimer;
		private static DispatcherTimer _attemptToStartOcdMessagePrintSamplerTimer;
		private static DispatcherTimer _attemptToStartDataSamplerTimer;

		private static SamplingState _PCSamplingState;
		private static SamplingState _SPSamplingState; 
		private static SamplingState _SleepMonitorSamplingState;
		private static SamplingState _OcdMessageSamplingState;
		private static SamplingState _OcdMessagePrintSamplingState;
		/// <summary>
		/// One entry per data launch request: state, address, length, and the handle returned by
		/// StartDataSampler (0 until started). It stays null until the first
		/// StudioLaunchDataPolling call.
		/// </summary>
		private static List<Tuple<SamplingState, UInt32, UInt32, UInt32>> _DataSamplingState;

		public static void SetStudioService(IStudioService service)
		{
			StudioService = service;
		}

		public static void OpenHelp(string query)
		{
			if (StudioService.HasHelp())
			{
				StudioService.F1Query(query);
			}
		}

		/// <summary>
		/// _OcdMessagePrintSamplingState is reset here too, so a pending print sampler request
		/// does not survive a Reset.
		/// </summary>
		public static void Reset()
		{
			_PCSamplingState = SamplingState.Off;
			_SPSamplingState = SamplingState.Off;
			_SleepMonitorSamplingState = SamplingState.Off;
			_OcdMessageSamplingState = SamplingState.Off;
			_OcdMessagePrintSamplingState = SamplingState.Off;
			// Still null when no data polling was ever launched.
			if (_DataSamplingState != null)
			{
				_DataSamplingState.Clear();
			}

			// The flag is cleared after the service reset, so the next tick handler calls
			// CreateSession again.
			StudioService.Reset();
			_sessionStarted = false;
		}

		/// <summary>
		/// Returns 1 when the studio is not launched, 0 on success and -1 otherwise. The callbacks
		/// are registered before the launch check, so they are registered even on the 1 path. Any
		/// service result other than -1 counts as success here, while CreateSession accepts only 0.
		/// </summary>
		public static int StartSession()
		{
			StudioService.RegisterOnRunCallback(OnStudioRun);
			StudioService.RegisterOnStopCallback(OnStudioStop);

			if (!StudioService.IsLaunched())
				return 1;

			if (StudioService.StartSession() != -1)
			{
				_sessionStarted = true;
				return 0;
			}
			return -1;
		}

		public static void StopSession()
		{
			StudioService.StopSession();
		}

		/// <summary>
		/// Returns 0 when a session is already open or the service returns 0, and -1 otherwise. The
		/// tick handlers ignore this result and test _sessionStarted again instead.
		/// </summary>
		private static int CreateSession()
		{
			if (!_sessionStarted)
			{
				if (StudioService.StartSession() == 0)
				{
					_sessionStarted = true;
				}
				else
				{
					return -1;
				}
			}
			return 0;
		}

		/// <summary>
		/// Started samplers are moved to AttemptToStart so that OnStudioRun restarts them, while
		/// Off and AttemptToStart samplers keep their state.
		/// </summary>
		private static void OnStudioStop()
		{
			if (_PCSamplingState == SamplingState.Started)
			{
				_PCSamplingState = SamplingState.AttemptToStart;
			}
			if (_SPSamplingState == SamplingState.Started)
			{
				_SPSamplingState = SamplingState.AttemptToStart;
			}
			if (_SleepMonitorSamplingState == SamplingState.Started)
			{
				_SleepMonitorSamplingState = SamplingState.AttemptToStart;
			}
			if (_OcdMessageSamplingState == SamplingState.Started)
			{
				_OcdMessageSamplingState = SamplingState.AttemptToStart;
			}
			if (_OcdMessagePrintSamplingState == SamplingState.Started)
			{
				_OcdMessagePrintSamplingState = SamplingState.AttemptToStart;
			}
			if (_DataSamplingState != null)
			{
				for (int i = 0; i < _DataSamplingState.Count; i++)
				{
					if (_DataSamplingState[i].Item1 == SamplingState.Started)
					{
						// Tuples are immutable, so the entry is replaced; the stored handle is
						// cleared to 0.
						_DataSamplingState[i] = Tuple.Create(SamplingState.AttemptToStart, _DataSamplingState[i].Item2, 
															 _DataSamplingState[i].Item3, (uint)0);
					}
				}
			}
			// StartSession may return 1 here if the studio is not launched, which leaves
			// _sessionStarted false; the tick handlers then retry with CreateSession.
			StopSession();
			_sessionStarted = false;
			StudioService.Reset();
			StartSession();
		}

		/// <summary>
		/// Only samplers in AttemptToStart get a timer. One data timer serves every pending data
		/// entry, so the loop breaks at the first one found.
		/// </summary>
		private static void OnStudioRun()
		{
			if (_PCSamplingState == SamplingState.AttemptToStart)
			{
				StartPCSampleTimer();
			}
			if (_SPSamplingState == SamplingState.AttemptToStart)
			{
				StartSPSampleTimer();
			}
			if (_SleepMonitorSamplingState == SamplingState.AttemptToStart)
			{
				StartSleepMonitorSampleTimer();
			}
			if (_OcdMessageSamplingState == SamplingState.AttemptToStart)
			{
				StartOcdMessageSampleTimer();
			}
			if (_OcdMessagePrintSamplingState == SamplingState.AttemptToStart)
			{
				StartOcdMessagePrintSampleTimer();
			}
			if (_DataSamplingState != null)
			{
				foreach (Tuple<SamplingState, UInt32, UInt32, UInt32> sample in _DataSamplingState)
				{
					if (sample.Item1 == SamplingState.AttemptToStart)
					{
						StartDataSampleTimer();
						break;
					}
				}
			}
		}

		/// <summary>
		/// The old timer is stopped before it is replaced, so two timers never tick for the same
		/// sampler. The new timer runs on the dispatcher of the calling thread.
		/// </summary>
		private static void StartPCSampleTimer()
		{
			if (_attemptToStartPCSamplerTimer != null)
			{
				_attemptToStartPCSamplerTimer.Stop();
			}
			_attemptToStartPCSamplerTimer = new DispatcherTimer();
			_attemptToStartPCSamplerTimer.Tick += attemptPCSampling_tick;
			_attemptToStartPCSamplerTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
			_attemptToStartPCSamplerTimer.Start();
		}

		private static void StartSPSampleTimer()
		{
			if (_attemptToStartSPSamplerTimer != null)
			{
				_attemptToStartSPSamplerTimer.Stop();
			}
			_attemptToStartSPSamplerTimer = new DispatcherTimer();
			_attemptToStartSPSamplerTimer.Tick += attemptSPSampling_tick;
			_attemptToStartSPSamplerTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
			_attemptToStartSPSamplerTimer.Start();
		}

		private static void StartSleepMonitorSampleTimer()
		{
			if (_attemptToStartSleepMonitorSamplerTimer != null)
			{
				_attemptToStartSleepMonitorSamplerTimer.Stop();
			}
			_attemptToStartSleepMonitorSamplerTimer = new DispatcherTimer();
			_attemptToStartSleepMonitorSamplerTimer.Tick += attemptSleepMonitorSampling_tick;
			_attemptToStartSleepMonitorSamplerTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
			_attemptToStartSleepMonitorSamplerTimer.Start();
		}

		private static void StartOcdMessageSampleTimer()
		{
			if (_attemptToStartOcdMessageSamplerTimer != null)
			{
				_attemptToStartOcdMessageSamplerTimer.Stop();
			}
			_attemptToStartOcdMessageSamplerTimer = new DispatcherTimer();
			_attemptToStartOcdMessageSamplerTimer.Tick += attemptOcdMessageSampling_tick;
			_attemptToStartOcdMessageSamplerTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
			_attemptToStartOcdMessageSamplerTimer.Start();
		}

		private static void StartOcdMessagePrintSampleTimer()
		{
			if (_attemptToStartOcdMessagePrintSamplerTimer != null)
			{
				_attemptToStartOcdMessagePrintSamplerTimer.Stop();
			}
			_attemptToStartOcdMessagePrintSamplerTimer = new DispatcherTimer();
			_attemptToStartOcdMessagePrintSamplerTimer.Tick += attemptOcdMessagePrintSampling_tick;
			_attemptToStartOcdMessagePrintSamplerTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
			_attemptToStartOcdMessagePrintSamplerTimer.Start();
		}

		private static void StartDataSampleTimer()
		{
			if (_attemptToStartDataSamplerTimer != null)
			{
				_attemptToStartDataSamplerTimer.Stop();
			}
			_attemptToStartDataSamplerTimer = new DispatcherTimer();
			_attemptToStartDataSamplerTimer.Tick += attemptDataSampling_tick;
			_attemptToStartDataSamplerTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
			_attemptToStartDataSamplerTimer.Start();
		}

		/// <summary>
		/// If no session can be opened, the tick returns and the timer tries again 50 ms later. A
		/// non-zero result from StartPCSampler also leaves the timer running for another attempt.
		/// </summary>
		private static void attemptPCSampling_tick(object sender, EventArgs e)
		{
			if (!_sessionStarted)
			{
				CreateSession();
			}

			if (!_sessionStarted)
			{
				return;
			}

			// Once the service accepts, the state becomes Started, so a second launch request is
			// refused with 1.
			if (StudioService.StartPCSampler(8) == 0)
			{
				_PCSamplingState = SamplingState.Started;
				// If OK to startPC sampling, stop timer
				if (_attemptToStartPCSamplerTimer != null)
				{
					_attemptToStartPCSamplerTimer.Stop();
					_attemptToStartPCSamplerTimer = null;
				}
			}
		}

		/// <summary>
		/// Follows the same retry pattern as the PC tick, for the SP sampler.
		/// </summary>
		private static void attemptSPSampling_tick(object sender, EventArgs e)
		{
			if (!_sessionStarted)
			{
				CreateSession();
			}

			if (!_sessionStarted)
			{
				return;
			}

			if (StudioService.StartSPSampler() == 0)
			{
				_SPSamplingState = SamplingState.Started;
				// If OK to start SP sampling, stop timer
				if (_attemptToStartSPSamplerTimer != null)
				{
					_attemptToStartSPSamplerTimer.Stop();
					_attemptToStartSPSamplerTimer = null;
				}
			}
		}

		/// <summary>
		/// Follows the same retry pattern as the PC tick, for the sleep monitor sampler.
		/// </summary>
		private static void attemptSleepMonitorSampling_tick(object sender, EventArgs e)
		{
			if (!_sessionStarted)
			{
				CreateSession();
			}

			if (!_sessionStarted)
			{
				return;
			}

			if (StudioService.StartSleepMonitorSampler() == 0)
			{
				_SleepMonitorSamplingState = SamplingState.Started;
				// If OK to start Sleep Monitor sampling, stop timer
				if (_attemptToStartSleepMonitorSamplerTimer != null)
				{
					_attemptToStartSleepMonitorSamplerTimer.Stop();
					_attemptToStartSleepMonitorSamplerTimer = null;
				}
			}
		}

		private static void attemptOcdMessageSampling_tick(object sender, EventArgs e)
		{
			if (!_sessionStarted)
			{
				CreateSession();
			}

			if (!_sessionStarted)
			{
				return;
			}

			if (StudioService.StartOcdMessageSampler() == 0)
			{
				_OcdMessageSamplingState = SamplingState.Started;
				// If OK to start Ocd Message sampling, stop timer
				if (_attemptToStartOcdMessageSamplerTimer != null)
				{
					_attemptToStartOcdMessageSamplerTimer.Stop();
					_attemptToStartOcdMessageSamplerTimer = null;
				}
			}
		}

		private static void attemptOcdMessagePrintSampling_tick(object sender, EventArgs e)
		{
			if (!_sessionStarted)
			{
				CreateSession();
			}

			if (!_sessionStarted)
			{
				return;
			}

			if (StudioService.StartOcdMessagePrintSampler() == 0)
			{
				_OcdMessagePrintSamplingState = SamplingState.Started;
				// If OK to start Ocd Msg Print sampling, stop timer
				if (_attemptToStartOcdMessagePrintSamplerTimer != null)
				{
					_attemptToStartOcdMessagePrintSamplerTimer.Stop();
					_attemptToStartOcdMessagePrintSamplerTimer = null;
				}
			}
		}

		/// <summary>
		/// Each tick tries every pending entry. A failed entry stays AttemptToStart for the next
		/// tick, and a successful one stores the handle from the out parameter. With an empty list,
		/// for example after Reset, allDone stays true and the timer stops.
		/// </summary>
		private static void attemptDataSampling_tick(object sender, EventArgs e)
		{
			if (!_sessionStarted)
			{
				CreateSession();
			}
			if (!_sessionStarted)
			{
				return;
			}
			
			for (int i = 0; i < _DataSamplingState.Count; i++)
			{
				if (_DataSamplingState[i].Item1 == SamplingState.AttemptToStart)
				{
					UInt32 sampler;
					if (StudioService.StartDataSampler(_DataSamplingState[i].Item2, _DataSamplingState[i].Item3, out sampler) == 0)
					{
						// If OK to start Data Sampler, Register the sampler handle
						_DataSamplingState[i] = Tuple.Create(SamplingState.Started, _DataSamplingState[i].Item2,
															 _DataSamplingState[i].Item3, sampler);
					}
				}
			}

			// Check if any data samplers are left to attempt to start, stop timer if none
			bool allDone = true;
			// The timer stops only when no entry is still pending.
			foreach (Tuple<SamplingState, UInt32, UInt32, UInt32> sample in _DataSamplingState)
			{
				if (sample.Item1 == SamplingState.AttemptToStart)
				{
					allDone = false;
				}
			}

			if (allDone)
			{
				if (_attemptToStartDataSamplerTimer != null)
				{
					_attemptToStartDataSamplerTimer.Stop();
					_attemptToStartDataSamplerTimer = null;
				}
			}
		}

		/// <summary>
		/// Returns 1 only when the sampler is already Started, and 0 otherwise, even when no timer
		/// could be started yet. In that case the AttemptToStart state waits for OnStudioRun. A
		/// call made while already AttemptToStart replaces the running timer.
		/// </summary>
		public static int StudioLaunchPCPolling()
		{
			if (_PCSamplingState == SamplingState.Started)
			{
				return 1;
			}

			_PCSamplingState = SamplingState.AttemptToStart;
			if (StudioService.IsLaunched() && _sessionStarted)
			{
				StartPCSampleTimer();
			}
			return 0;
		}

		/// <summary>
		/// The state is set to Off here, so a later run does not restart the sampler.
		/// </summary>
		public static int StudioStopPCPolling()
		{
			// The service stop is called whatever the current state, even Off.
			StudioService.StopPCSampler();
			_PCSamplingState = SamplingState.Off;
			return 0;
		}

		public static int StudioLaunchSPPolling()
		{
			if (_SPSamplingState == SamplingState.Started)
			{
				return 1;
			}

			_SPSamplingState = SamplingState.AttemptToStart;
			if (StudioService.IsLaunched() && _sessionStarted)
			{
				StartSPSampleTimer();
			}
			return 0;
		}

		/// <summary>
		/// Works like StudioStopPCPolling, for the SP sampler.
		/// </summary>
		public static int StudioStopSPPolling()
		{
			StudioService.StopSPSampler();
			_SPSamplingState = SamplingState.Off;
			return 0;
		}

		public static int StudioLaunchSleepMonitorPolling()
		{
			if (_SleepMonitorSamplingState == SamplingState.Started)
			{
				return 1;
			}

			_SleepMonitorSamplingState = SamplingState.AttemptToStart;
			if (StudioService.IsLaunched() && _sessionStarted)
			{
				StartSleepMonitorSampleTimer();
			}
			return 0;
		}

		/// <summary>
		/// Works like StudioStopPCPolling, for the sleep monitor sampler.
		/// </summary>
		public static int StudioStopSleepMonitorPolling()
		{
			StudioService.StopSleepMonitorSampler();
			_SleepMonitorSamplingState = SamplingState.Off;
			return 0;
		}

		public static int StudioLaunchOcdMessagePolling()
		{
			if (_OcdMessageSamplingState == SamplingState.Started)
			{
				return 1;
			}

			_OcdMessageSamplingState = SamplingState.AttemptToStart;
			if (StudioService.IsLaunched() && _sessionStarted)
			{
				StartOcdMessageSampleTimer();
			}
			return 0;
		}

		/// <summary>
		/// Works like StudioStopPCPolling, for the OCD message sampler.
		/// </summary>
		public static int StudioStopOcdMessagePolling()
		{
			StudioService.StopOcdMessageSampler();
			_OcdMessageSamplingState = SamplingState.Off;
			return 0;
		}

		public static int StudioLaunchOcdMessagePrintPolling()
		{
			if (_OcdMessagePrintSamplingState == SamplingState.Started)
			{
				return 1;
			}

			_OcdMessagePrintSamplingState = SamplingState.AttemptToStart;
			if (StudioService.IsLaunched() && _sessionStarted)
			{
				StartOcdMessagePrintSampleTimer();
			}
			return 0;
		}

		/// <summary>
		/// Works like StudioStopPCPolling, for the OCD message print sampler.
		/// </summary>
		public static int StudioStopOcdMessagePrintPolling()
		{
			StudioService.StopOcdMessagePrintSampler();
			_OcdMessagePrintSamplingState = SamplingState.Off;
			return 0;
		}

		/// <summary>
		/// Always appends a new entry, even for an address and length pair already in the list, and
		/// always returns 0.
		/// </summary>
		public static int StudioLaunchDataPolling(UInt32 address, UInt32 length)
		{
			if (_DataSamplingState == null)
			{
				_DataSamplingState = new List<Tuple<SamplingState, uint, uint, uint>>();
			}

			_DataSamplingState.Add(Tuple.Create(SamplingState.AttemptToStart, address, 
									length, (uint)0));
			if (StudioService.IsLaunched() && _sessionStarted)
			{
				StartDataSampleTimer();
			}
			return 0;
		}

		/// <summary>
		/// Stops and removes only the first entry matching both address and length, passing its
		/// stored handle, which is 0 if that entry never started. Returns -1 when the list was
		/// never created and 1 when no entry matches.
		/// </summary>
		public static int StudioStopDataPolling(UInt32 address, UInt32 length)
		{
			if (_DataSamplingState == null)
			{
				return -1;
			}

			Tuple<SamplingState, UInt32, UInt32, UInt32> toBeRemoved = null;
			foreach (Tuple<SamplingState, UInt32, UInt32, UInt32> sample in _DataSamplingState)
			{
				if ((address == sample.Item2) && (length == sample.Item3))
				{
					StudioService.StopDataSampler(sample.Item4);
					toBeRemoved = sample;
					break;
				}
			}
			if (toBeRemoved != null)
			{
				// The removal happens after the loop because the list cannot be changed while the
				// foreach is enumerating it.
				_DataSamplingState.Remove(toBeRemoved);
				return 0;
			}

			return 1;
		}

		public static int StudioResolveCodeLocation(UInt32 Address, out string FileName, out string FunctionName, out int LineNumberStart, out int LineNumberEnd)
		{
			FileName = "";
			FunctionName = "";
			LineNumberStart = 0;
			LineNumberEnd = 0;
			// Any non-zero service result is reported as -1.
			if (StudioService.ResolveCodeLocation(Address,  out FileName,  out FunctionName,  out LineNumberStart,  out LineNumberEnd) == 0)
			{
				return 0;
			}

			return -1;
		}

		public static int StudioJumpToCodeLocation(UInt32 Address)
		{
			// The service result is passed through unchanged.
			return StudioService.JumpToCodeLocation(Address);
		}
	}
}
