/*
 * Asks Windows to keep the display on for the calling thread, and can later hand power control
 * back to Windows.
 */
using System;
using Clarity.ProcessUtils.Native;

namespace ClarityTaskService
{
  internal static class ExecutionStateMgr
  {
    /// <summary>
    /// Attempt to keep the monitor alive.  It can power down, but will not shutdown or sleep the CPU.
    /// </summary>
    /// <param name="logFunction"></param>
    internal static void PreventMonitorPowerdown(Action<string> logFunction)
    {
      // Any failure while setting the state or logging is swallowed, so the caller is never
      // stopped by it.
      try
      {
        //The thread's execution requirements are additive; the "or" operation of es_system_required and es_display_required, es_continuous, or es_away_mode_required. The thread's execution state remains in effect until SetThreadExecutionState is called again with only the es_continuous flag set or when the thread terminates.
        Windows32API.EXECUTION_STATE previousState = Windows32API.SetThreadExecutionState(Windows32API.EXECUTION_STATE.ES_DISPLAY_REQUIRED | Windows32API.EXECUTION_STATE.ES_CONTINUOUS);
        // previous - call it twice as MS examples do this as well in their examples.
        Windows32API.EXECUTION_STATE currentState = Windows32API.SetThreadExecutionState(Windows32API.EXECUTION_STATE.ES_DISPLAY_REQUIRED | Windows32API.EXECUTION_STATE.ES_CONTINUOUS);
        // SetThreadExecutionState returns the state that was in effect before the call, so
        // currentState is the state the first call just set.
        logFunction("Set Current execution state: " + currentState + ". Previous state : " + previousState);
      }
      catch
      { }
    }

    /// <summary>
    /// The state belongs to the thread, so this only clears a request made by
    /// PreventMonitorPowerdown on the same thread.
    /// </summary>
    internal static void AllowMonitorPowerdown()
    {
      Windows32API.SetThreadExecutionState(Windows32API.EXECUTION_STATE.ES_CONTINUOUS); //any button push or stimuli resets to only this state. Windows will handle powering down automatically
    }
  }
}
