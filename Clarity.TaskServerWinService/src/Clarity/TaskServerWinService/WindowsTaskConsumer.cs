/*
 * Runs claimed Windows tasks through a pipeline with three stages: QueueForProcessing adds task
 * containers to a concurrent queue, StartProcessing moves each one into an in-process dictionary
 * and runs its children on a thread-pool task, and runOneTask executes each child. runOneTask
 * initializes the plugin and reports status to the task manager. It then runs the plugin either
 * directly or under an impersonated login, collects cloud output for hybrid runs, handles post
 * task actions and uploads, and updates the parent sequence. CanClaim and SpaceLeftInQueue limit
 * further claiming by the in-process count, and Refresh blocks claiming until the queues drain
 * before it swaps the manager and artifact path. The shared WindowsTaskKiller receives each
 * container and each child's cancellation source so that running work can be stopped.
 */
using Telsavia;
using Telsavia.PluginAPI;
using DalviVia;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.FileAccessor;
using Clarity.ProcessUtils.Utilities;
using Clarity.ProjectWiseUtils;
using Clarity.SysUtils;
using static Clarity.SysUtils.ProgramDataUtils;
using Clarity.TaskServerCommon;
using Clarity.TaskServerCommon.Interfaces;
using Clarity.TaskServerCommon.OutputCollection;
using log4net;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using ClarityUserUtils = Clarity.ProcessUtils.Utilities.UserUtils;
using SecurityUtils = Clarity.TaskServerCommon.SecurityUtils;
using TaskParameter = Telsavia.PluginAPI.TaskParameter;

namespace Clarity.TaskServerWinService
{
  /// <summary>
  /// The old T Offic version that basically mimics the pattern of the main window task server.
  /// </summary>
  internal sealed class WindowsTaskConsumer
  {
    /// <summary>
    /// Number of minutes Refresh waits for the queues to empty; 20 minutes becomes 1000 * 60 * 20 =
    /// 1,200,000 ms in the ProgressiveWait call.
    /// </summary>
    private readonly int _waitTimeForFinishBeforeRefreshInMin = 20;
    /// <summary>
    /// Holds containers that have been claimed but not yet started. QueueForProcessing fills it and
    /// StartProcessing drains it in FIFO order.
    /// </summary>
    private readonly ConcurrentQueue<TaskDataContainer> _taskClaimedQueue;
    /// <summary>
    /// Running containers keyed by container Id. An entry is added before its thread-pool run
    /// starts and removed in that run's finally. checkQueuesAreValidWithRunningTasks can also prune
    /// it.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskDataContainer> _taskInProcessQueue;
    /// <summary>
    /// Counted by TasksInAnyQueue, so a non-empty map also holds Refresh back.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskDataContainer> _taskInProcessDirectly;
    /// <summary>
    /// Replaced by Refresh only once all queues have drained.
    /// </summary>
    private ITaskManager _manager;
    private ProjectFileAccessManager _projectFileAccessManager;
    private readonly Configuration _configuration;
    private readonly WindowsTaskKiller _psychoTaskKiller;
    private string _artifactPath;
    private readonly string _centralServer;
    private readonly bool? _isClarityCloud;
    /// <summary>
    /// True for the whole of a Refresh call. While it is set, CanClaim refuses every claim.
    /// </summary>
    private bool _waitingToRefresh = false;

    public int BoundedCapacity
    {
      get
      {
        // Comes straight from the configured MaxTasksToClaim. CanClaim and StartProcessing compare
        // the in-process count against it.
        return _configuration.MaxTasksToClaim;
      }
    }
    /// <summary>
    /// Provide an upper bound of how much we can buffer of tasks by adding tasks to the Claimed queue skewing the actual number of tasks
    /// being processed a little more than configured.
    /// </summary>
    public int MaximumCapacity
    {
      get
      {
        return 10;
      }
    }

    internal int ClaimedQueueCount
    {
      get
      {
        return _taskClaimedQueue.Count;
      }
    }

    internal int InProcessQueueCount
    {
      get
      {
        return _taskInProcessQueue.Count;
      }
    }

    internal int SpaceLeftInQueue
    {
      get
      {
        // Counts both queues, for example capacity 4 with 1 claimed and 2 in process leaves 1.
        // CanClaim only tests the in-process count, so the claimed queue can push this below zero.
        return BoundedCapacity - (ClaimedQueueCount + InProcessQueueCount);
      }
    }

    /// <summary>
    /// A null result from the cloud check counts as not cloud.
    /// </summary>
    public bool IsClarityCloud { get { return _isClarityCloud.HasValue && _isClarityCloud.Value; } }



    /// <summary>
    /// May be left unset. runOneTask then passes a null accessor dictionary to the plugin through
    /// the null-conditional call.
    /// </summary>
    internal void SetFileAccessor(ProjectFileAccessManager projectFileAccessManager)
    {
      this._projectFileAccessManager = projectFileAccessManager;
    }

    /// <summary>
    /// The cloud check runs once here against centralServer. Refresh does not repeat it.
    /// </summary>
    public WindowsTaskConsumer(ITaskManager mgr, Configuration cfg, String artifactPath, WindowsTaskKiller _taskKiller, string centralServer)
    {
      _taskClaimedQueue = new ConcurrentQueue<TaskDataContainer>();
      _taskInProcessQueue = new ConcurrentDictionary<int, TaskDataContainer>();
      _taskInProcessDirectly = new ConcurrentDictionary<int, TaskDataContainer>();

      this._manager = mgr;
      this._configuration = cfg;
      this._psychoTaskKiller = _taskKiller;
      _artifactPath = artifactPath;
      _centralServer = centralServer;
      _isClarityCloud = DistributedTasksFactory.IsClarityCloud(_centralServer, null);
    }

    /// <summary>
    /// Returns false while a refresh is pending. At capacity it first reconciles the in-process map
    /// with the server's task list, because tasks killed elsewhere would otherwise hold slots
    /// forever, and then tests again.
    /// </summary>
    internal bool CanClaim()
    {
      if (_waitingToRefresh)
      {
        return false;
      }

      bool isLower = InProcessQueueCount < BoundedCapacity;
      if (!isLower)
      {
        log.Info(string.Format("Claimed={0}, InProcess={1}, Capacity={2} ", ClaimedQueueCount, InProcessQueueCount, BoundedCapacity));
        checkQueuesAreValidWithRunningTasks();
        isLower = InProcessQueueCount < BoundedCapacity;
        log.Info(string.Format("After: Claimed={0}, InProcess={1}, Capacity={2} ", ClaimedQueueCount, InProcessQueueCount, BoundedCapacity));
      }

      return isLower;
    }

    /// <summary>
    /// Add the task data to our internal claimed queue.
    /// </summary>
    /// <param name="taskData">Task Data.</param>
    public void QueueForProcessing(TaskDataContainer taskData)
    {
      _taskClaimedQueue.Enqueue(taskData);
    }

    /// <summary>
    /// Loops forever, so it must run on its own thread. When the map is at capacity or nothing is
    /// claimed it sleeps SleepTimeBetweenPulses seconds (5 becomes 5000 ms) and polls again.
    /// </summary>
    public void StartProcessing()
    {
      while (true)
      {
        if (InProcessQueueCount >= BoundedCapacity)
        {
          log.Debug(string.Format("CONSUMER ({0}) : Unable to add task because at max capacity in progress ({1})", Thread.CurrentThread.ManagedThreadId, InProcessQueueCount));
          Thread.Sleep(_configuration.SleepTimeBetweenPulses * 1000);
          continue;
        }

        TaskDataContainer taskData;
        if (!_taskClaimedQueue.TryDequeue(out taskData))
        {
          Thread.Sleep(_configuration.SleepTimeBetweenPulses * 1000);
          continue;
        }

        // A container whose Id is already in process fails TryAdd. It has already been dequeued,
        // so it is dropped after the warning.
        if (!_taskInProcessQueue.TryAdd(taskData.Id, taskData))
        {
          log.Warn(string.Format("CONSUMER ({0}) : Unable to add task {1}", Thread.CurrentThread.ManagedThreadId, taskData.Id));
          continue;
        }

        // Started without awaiting. Several containers therefore run at once, bounded by the
        // in-process capacity check above.
        System.Threading.Tasks.Task.Run(() =>
        {
          try
          {
            // Registers the whole container with the killer before any child starts.
            _psychoTaskKiller.CurrentTasks.TryAdd(taskData.Id, taskData);
            // Children of one container run one after another on this single thread-pool task, in
            // their stored order.
            foreach (WindowsTaskConsumerData child in taskData.TaskData)
            {
              log.Info(string.Format("Beginning threaded task run of task: {0}", child.TaskId));
              // A child cancelled before it starts is marked skipped and its resources are freed.
              // The parent is still told it finished, so sequence completion is still checked.
              if (child.TokenSource.IsCancellationRequested)
              {
                log.Info(string.Format("Task {0} was cancelled before starting execution.", child.Task));
                _manager.SetTaskSkipped(child.Task);
                child.RemoveFromDSCheck();
                child.FreeResources();
                if (child.Parent != null)
                {
                  child.Parent.OneTaskFinished(child.Task);
                  child.Parent.CheckCompleted(_manager);
                }
                continue;
              }

              // The result is ignored here because runOneTask reports success or failure to the
              // manager itself.
              runOneTask(child);
            }
          }
          catch (Exception ex)
          {
            // runOneTask catches its own exceptions, so this mostly covers the cancelled-child
            // branch and failures raised inside runOneTask's handlers. Only the message is logged.
            log.Warn(string.Format("CONSUMER ({0}) : Exception {1}", Thread.CurrentThread.ManagedThreadId, ex.Message));
          }
          finally
          {
            // Frees the slot whatever the outcome, so the loop and CanClaim see capacity again.
            // The key may already be gone if checkQueuesAreValidWithRunningTasks pruned it.
            if (!_taskInProcessQueue.ContainsKey(taskData.Id))
            {
              log.Warn(string.Format("CONSUMER ({0}) : Task {1} is not in the queue to remove!", Thread.CurrentThread.ManagedThreadId, taskData.Id));
            }
            else
            {
              TaskDataContainer val;
              _taskInProcessQueue.TryRemove(taskData.Id, out val);
            }
          }
        });
      }
    }

    /// <summary>
    /// True when any of the three collections holds an entry. Refresh uses this as its drain
    /// condition.
    /// </summary>
    internal bool TasksInAnyQueue()
    {
      if (_taskClaimedQueue != null && ClaimedQueueCount > 0)
      {
        return true;
      }

      if (_taskInProcessQueue != null && InProcessQueueCount > 0)
      {
        return true;
      }

      if (_taskInProcessDirectly != null && _taskInProcessDirectly.Count > 0)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Claiming is blocked first so that no new work arrives while waiting. If work remains, it
    /// polls for up to the configured minutes. If the queues are still busy after the wait, the old
    /// manager and artifact path are kept. The flag is cleared on every path.
    /// </summary>
    internal void Refresh(ITaskManager manager, string artifactLocation)
    {
      _waitingToRefresh = true;
      if (TasksInAnyQueue())
      {
        ProgressiveWait.Wait((1000 * 60) * _waitTimeForFinishBeforeRefreshInMin, () => { return !TasksInAnyQueue(); }, (m) => log.Info(m), "windows tasks to finish.", 2000);
        if (!TasksInAnyQueue())
        {
          this._manager = manager;
          this._artifactPath = artifactLocation;
        }
      }
      else
      {
        this._manager = manager;
        this._artifactPath = artifactLocation;
      }
      _waitingToRefresh = false;
    }

    /// <summary>
    /// Runs one child task end to end and returns whether the plugin succeeded. Every outcome,
    /// including kill and exceptions, reports a status to the manager and notifies the parent
    /// sequence when there is one.
    /// </summary>
    internal bool runOneTask(WindowsTaskConsumerData taskData)
    {
      bool success = false;
      DistributedTasks.Task currentTask = taskData.Task;
      ITaskProcessor taskProcessor = taskData.TaskProcessor;
      TaskResultsCollection icloud = null;
      try
      {
        // The result collector exists only for cloud runs. Later steps use icloud != null to tell
        // a cloud run from a local one.
        if (IsClarityCloud)
        {
          icloud = new TaskResultsCollection(_configuration.CleanHybridTaskOutputZip, (m, b) => log.Info(m));
        }
        //Store a reference to this task in our killable thread buddy so we can kill this task if needed.
        _psychoTaskKiller.addTask(currentTask.Id, taskData.TokenSource);

        //Inject Clarity Project Global Settings
        ClarityProjectSettings.InjectClarityProjectParameters(currentTask, _manager.GetSettingsMgr());

        // Initialize Task Parameters
        if (typeof(IWindowsPlugIn).IsAssignableFrom(taskProcessor.GetType()))
        {
          (taskProcessor as IWindowsPlugIn).Initialize(new ExecuteContext(taskData.ArtifactPath, taskData.DownloadedActiveDocument), new PluginExtraData(_projectFileAccessManager?.GetProjectAccessorsAsDictionary(), taskData.SecurityApi, taskData.TokenSource.Token));
        }
        else
        {
          log.Info("Task " + currentTask + " is not a valid Windows Task Server Type!");
          throw new ApplicationException("Task " + currentTask + " is not a valid Windows Task Server Type!");
        }
        if (currentTask.ParentId.HasValue)
        {
          log.Info("Executing child task: " + currentTask);
        }
        else
        {
          log.Info("Executing Task: " + currentTask);
        }
        // Records start time and this service process's id on the task, because the plugin
        // executes inside this process.
        currentTask.DateStarted = DateTime.Now;
        currentTask.FileLoadTime = 0;
        currentTask.TaskProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
        // When the DLL config flag is on, it is passed to the plugin as a temporary task
        // parameter.
        if (DllConfig.GetValueBool("EnableVerboseLoggingOfRequestApis", false))
        {
          log.Info("EnableVerboseLoggingOfRequestApis: TRUE");
          currentTask.AddTempParam("EnableVerboseLoggingOfRequestApis", "true");
        }
        // The per-task log path has the form Task_<id>.log, so task 42 logs to Task_42.log in
        // WindowsTaskLogFolder. It is assigned before SetTaskInProgress, so the task sent there
        // already carries it.
        string tempFile = Path.Combine(ProgramDataUtils.WindowsTaskLogFolder, string.Format("Task_{0}.log", currentTask.Id));
        currentTask.LogFileName = tempFile;
        _manager.SetTaskInProgress(currentTask);

        // The parent sequence is marked in progress along with its first running child.
        if (taskData.Parent != null)
        {
          taskData.Parent.SetInProgress(_manager, currentTask, 0);
        }

        // The plugin-facing task wraps currentTask and writes its log through a file logger to the
        // path set above.
        Telsavia.PluginAPI.Task apiTask = new Telsavia.PluginAPI.Task(currentTask, new TaskLoggerFile(_manager, tempFile, true), Telsavia.PluginAPI.Task.EnvironmentType.WindowsTaskServer);
        addGenericLogging(apiTask);

        ClarityProjectSettings.InjectClarityProjectParameters(currentTask, _manager.GetSettingsMgr());

        success = false;
        string userName = "";
        SecureString password = null;
        // NeedsLogin fills userName and password by reference. When it returns false, the plugin
        // runs under the service's own account.
        if (!taskData.NeedsLogin(ref userName, ref password))
        {
          log.Debug(string.Format("Executing Task {0} as current user {1}", currentTask, Environment.UserName));
          log.Info(string.Format("Executing Task {0}", currentTask));
          success = taskProcessor.Execute(apiTask);
        }
        else
        {
          string user = "";
          string domain = "";
          // Splits domain and user, then requests a logon token. An invalid token throws
          // ApplicationException, which fails the task through the first catch.
          ClarityUserUtils.SplitUserAndDomain(userName, ref user, ref domain);
          SafeAccessTokenHandle safeAccessTokenHandle = TokenUtilsSafe.GetUserTokenSafe(user, password, domain);
          if (safeAccessTokenHandle.IsInvalid)
          {
            throw new ApplicationException("User " + taskData.SecurityApi.UserName + " login is invalid!");
          }

          Telsavia.PluginAPI.Task.UserLogon logon = new Telsavia.PluginAPI.Task.UserLogon()
          {
            UserName = userName,
            Password = password
          };

          log.Info(string.Format("Executing Task {0} as impersonated user {1}", currentTask, userName));
          // The SID is captured before impersonation begins, so it is the account the service runs
          // under, not the impersonated user.
          apiTask.ClarityWindowsUserSid = SidUtils.getCurrentWindowsUserSid();
          apiTask.UserLogonDetails = logon;
          // Execute runs under the impersonated token. success is a captured local that is
          // assigned inside the delegate.
          WindowsIdentity.RunImpersonated(safeAccessTokenHandle, delegate
          {
            if (taskData.SecurityApi != null && !string.IsNullOrEmpty(taskData.SecurityApi.UserName))
            {
              apiTask.AddToLog("Executing Task as Security Context User: " + taskData.SecurityApi.UserName
                + " in context: " + taskData.SecurityApi.Name + " ", true);
            }
            if (!string.IsNullOrEmpty(taskData.Task.Username))
            {
              apiTask.AddToLog("Executing Task as Task Specified Security User: " + taskData.Task.Username + " ", true);
            }

            success = taskProcessor.Execute(apiTask);
          });
        }

        // Cloud runs gather logs, metrics, deliverables and task output into a bundle and send it
        // whether or not the plugin succeeded.
        if (icloud!=null)
        {
          // if we are running a Hybird Job i.e in the Cloud we will need to collect log files, deliverables etc and bundle up the results.
          apiTask.AddToLog("Collecting task output to send to Clarity Cloud", true);
          icloud?.CollectTaskOutput(getTaskCollectors(currentTask, taskData.ArtifactPath), currentTask.ExternalId, this._artifactPath);
          icloud?.SendOutputToCloud(_manager, _configuration.ProcessFilesWithChunking);
        }

        apiTask.ValidateErrors();

        // Resources are released before post task actions and uploads, which work from the task's
        // recorded output files.
        taskData.RemoveFromDSCheck();
        taskData.FreeResources();
        log.Info("Task: " + currentTask + " Completed in the Windows Task Server. Success: " + success);

        PoachTaskActionResults poachTaskResult = PoachTaskActionResults.Default();

        if (success)
        {
          AssemblyResolverWindows resolver = new AssemblyResolverWindows();

          currentTask.Status = DistributedTasks.TaskManagerConsts.TaskStatusEnum.Completed;
          // add output files from the child tasks into the parent because it is the parent that needs to upload files if there are any.  
          bool isTaskSequence = TaskWrapper.IsTaskSequence(taskData.Parent);
          if (isTaskSequence)
          {
            foreach (string outputFile in currentTask.OutputFiles)
            {
              if (!taskData.Parent.GetTask().OutputFiles.Contains(outputFile))
              {
                taskData.Parent.GetTask().OutputFiles.Add(outputFile);
              }
            }
          }

          // Created lazily and kept in this local, so the parent post task action below can reuse
          // the same handler.
          PostTaskActionHandler taskActionHandler = null;
          if (currentTask.HasActions && _configuration.PoachTaskActions)
          {
            if (taskActionHandler == null)
            {
              taskActionHandler = new PostTaskActionHandler(
                _manager,
                new PostTaskActionPlugins((m) => log.Info(m), resolver),
                SecurityUtils.GetSecuritySettings(taskData.SecurityApi?.GetManifest(), _manager.FIPSEnabled),
                apiTask.OutputFolderRoot,
                (m) => log.Info(m),
                _configuration.CheckForLockedFilesBeforePostTaskActions ? new CheckLockedFilesSettings() { WaitTimeInSeconds = _configuration.WaitTimeInSecondBeforePostAction } : null)
              {
                IMSLoginConfigured = _configuration.UseIMSLogin
              };
            }

            // A child in a sequence runs its own post task action only when the parent's
            // IndividualPostTaskActions parameter is true. Its move and send-to-host results are
            // recorded on the parent so the parent can react later.
            if (isTaskSequence)
            {
              // NO POST task actions if the individual child tasks do not want post task actions
              if (!taskData.Parent.GetTask().GetTaskParamBool("IndividualPostTaskActions", false))
              {
                log.Info("Not considering individual post task actions for this task sequence: " + taskData.Parent.GetTask().Id + " - task sequence definition says no.");
              }
              // Attempt to do POST TASK ACTION on the CHILD. IE. We are the child in a sequence
              else
              {
                poachTaskResult = poachTaskAction(taskActionHandler, taskData, currentTask);
                TaskWrapper.SetChildPostTaskActionResults(taskData.Parent, taskActionHandler.ProcessedMove, taskActionHandler.SendFilesToHost);
              }
            }
            else // Attempt to do POST TASK ACTION on the PARENT
            {
              poachTaskResult = poachTaskAction(taskActionHandler, taskData, currentTask);
            }
          }

          // Process output files for the task and upload if there are any if we are not in a task sequence.
          if (apiTask.OutputFiles != null && !isTaskSequence && !poachTaskResult.ProcessedMove && apiTask.ShouldUploadFiles)
          {
            if (poachTaskResult.ProcessedMove)
            {
              log.Warn("Task contained a MOVE Post Task Action.  Skipping uploads to Host...");
            }
            else if (icloud==null)
            {
              log.Info("Task: " + currentTask + " Contains " + apiTask.OutputFiles.Count + " output file(s).");
              ProcessOutputFiles processOutputFiles = new ProcessOutputFiles(new ProcOutputFilesTaskSpecs(apiTask), _manager, new ProcOutputFilesSpecs(_artifactPath, _configuration.ProcessFilesWithChunking, _configuration.OverrideArchiveWithHostUNC), (msg, b) => log.Info(msg));
              processOutputFiles.processOutputFiles();
            }
          }

          // ErrorType is cleared before the task is reported completed.
          currentTask.ErrorType = null;
          _manager.SetTaskCompleted(currentTask);

          // SUCCESS! Check Task Sequence Statuses to see if we are the last task. No more tasks?  Complete Sequence!
          if (taskData.Parent != null)
          {
            taskData.Parent.OneTaskFinished(currentTask);
            if (taskData.Parent.AreAllChildrenFinished())
            {
              if (taskData.Parent.ChildPostTaskActionWasAMoveCommand)
              {
                log.Warn("One or more of the Task sequence children did a MOVE Post Task Action. No Post Task Actions for the parent can reliably be processed. Skipping PARENT post task action...");
              }
              else
              {
                log.Info(string.Format("Check task sequence completed: {0}", taskData.Parent.GetTask()));
                if (taskData.Parent.GetTask().HasActions && _configuration.PoachTaskActions)
                {
                  log.Info("Checking to see if we should poach the Post Task Action for parent task " + taskData.Parent.GetTask());
                  if (taskActionHandler == null)
                  {
                    taskActionHandler = new PostTaskActionHandler(
                      _manager,
                      new PostTaskActionPlugins((m) => log.Info(m), resolver),
                      SecurityUtils.GetSecuritySettings(taskData.SecurityApi?.GetManifest(), _manager.FIPSEnabled),
                      apiTask.OutputFolderRoot,
                      (m) => log.Info(m),
                      _configuration.CheckForLockedFilesBeforePostTaskActions ? new CheckLockedFilesSettings() { WaitTimeInSeconds = _configuration.WaitTimeInSecondBeforePostAction } : null)
                    {
                      IMSLoginConfigured = _configuration.UseIMSLogin
                    };
                  }

                  poachTaskResult = poachTaskAction(taskActionHandler, taskData, taskData.Parent.GetTask());
                }
                // poachTaskResult holds the parent's post task action result when one ran just
                // above; otherwise it keeps whatever the child's step left in it.
                if (taskData.Parent.GetTask().OutputFiles != null)
                {
                  if (poachTaskResult.ProcessedMove)
                  {
                    log.Warn("Parent Task Sequence task contained a MOVE Post Task Action.  Skipping PARENT uploads to Host...");
                  }
                  else
                  {
                    log.Info("Parent Task: " + taskData.Parent.GetTask() + " Contains " + taskData.Parent.GetTask().OutputFiles.Count + " output file(s).");
                    ProcessOutputFiles processOutputFiles = new ProcessOutputFiles(new ProcOutputFilesTaskSpecs(taskData.Parent.GetTask()), _manager, new ProcOutputFilesSpecs(_artifactPath, _configuration.ProcessFilesWithChunking, _configuration.OverrideArchiveWithHostUNC), (msg, b) => log.Info(msg));
                    processOutputFiles.processOutputFiles();
                  }
                }
              }
            }
            // CHECK AGAIN! If we sent the parent to "In error" status because another task in parallel failed, then we don't want
            // to send the parent to "completed" status. So CheckCompleted does a check on that parents current status before setting
            // its status to completed.
            taskData.Parent.CheckCompleted(_manager);
          }
        }
        else
        {
          // A failed result from a task the killer stopped is reported as Killed rather than
          // Error. Its parent is killed too, and the early return skips sendTaskLogs.
          if (_psychoTaskKiller.WasTaskKilled(currentTask.Id))
          {
            log.Info(string.Format("Task {0} was killed... quick exit", currentTask.Id));
            currentTask.Status = DistributedTasks.TaskManagerConsts.TaskStatusEnum.Killed;
            if (taskData.Parent != null)
            {
              _psychoTaskKiller.KillTask(taskData.Parent.ParentId);
              _manager.SetTaskKilled(taskData.Parent.GetTask());
            }
            _manager.SetTaskKilled(currentTask);
            return false;
          }

          // Ordinary plugin failure: the task is set to Error with NormalFailure, cloud output is
          // still sent, and the parent is notified.
          currentTask.Status = DistributedTasks.TaskManagerConsts.TaskStatusEnum.Error;
          log.Info("Task " + currentTask.ErrorType + " Error: " + currentTask + ": " + apiTask.ErrorMessage);
          currentTask.ErrorType = DistributedTasks.TaskService.TaskErrorType.NormalFailure;
          if (icloud!=null)
          {
            icloud?.SendOutputToCloud(_manager, _configuration.ProcessFilesWithChunking);
          }
          _manager.SetTaskInErrored(currentTask);
          if (taskData.Parent != null)
          {
            taskData.Parent.OneTaskFinished(currentTask);
            taskData.Parent.CheckCompleted(_manager);

            // When the sequence is set to skip on a child failure, the killer is asked to stop the
            // parent's remaining work.
            if (taskData.Parent.SkipWhenChildFails())
            {
              _psychoTaskKiller.KillTask(taskData.Parent.ParentId);
            }
          }
        }
        // Without real-time logging, the collected log entries are sent in one batch here. Only
        // the success and ordinary failure paths reach this point.
        if (!_configuration.RealTimeLogs)
        {
          sendTaskLogs(apiTask);
        }
        return success;
      }
      catch (ApplicationException e)
      {
        // ApplicationException is logged at Info level through the quiet flag. ErrorNumber is left
        // as it was.
        currentTask.Status = DistributedTasks.TaskManagerConsts.TaskStatusEnum.Error;
        currentTask.ErrorMessage = e.Message;

        logException("EXCEPTION in Task: " + currentTask, e, true);
        taskData.RemoveFromDSCheck();
        taskData.FreeResources();
        if (icloud!=null)
          icloud?.SendOutputToCloud(_manager, _configuration.ProcessFilesWithChunking);
        _manager.SetTaskInErrored(currentTask);

        if (taskData.Parent != null)
        {
          taskData.Parent.OneTaskFinished(currentTask);
          taskData.Parent.CheckCompleted(_manager);

          if (taskData.Parent.SkipWhenChildFails())
          {
            _psychoTaskKiller.KillTask(taskData.Parent.ParentId);
            _manager.SetTaskKilled(taskData.Parent.GetTask());
          }
        }

        return false;
      }
      catch (ClarityException CEx)
      {
        // ClarityException carries its own code, which is stored as the task's error number and
        // logged at Error level.
        currentTask.Status = DistributedTasks.TaskManagerConsts.TaskStatusEnum.Error;
        currentTask.ErrorMessage = CEx.Message;
        currentTask.ErrorNumber = ((int)CEx.ClarityErrorCode);
        logException("EXCEPTION in Task: " + currentTask, CEx, false);
        taskData.RemoveFromDSCheck();
        taskData.FreeResources();
        if (icloud!=null) 
          icloud?.SendOutputToCloud(_manager, _configuration.ProcessFilesWithChunking);
        _manager.SetTaskInErrored(currentTask);
        if (taskData.Parent != null)
        {
          taskData.Parent.OneTaskFinished(currentTask);
          taskData.Parent.CheckCompleted(_manager);

          if (taskData.Parent.SkipWhenChildFails())
          {
            _psychoTaskKiller.KillTask(taskData.Parent.ParentId);
            _manager.SetTaskKilled(taskData.Parent.GetTask());
          }
        }
        return false;
      }
      catch (Exception e)
      {
        // Any other exception stores its stack trace in the error message and uses error number 1.
        currentTask.Status = DistributedTasks.TaskManagerConsts.TaskStatusEnum.Error;
        currentTask.ErrorMessage = e.Message + " Developer Info: " + e.StackTrace;
        currentTask.ErrorNumber = 1;
        logException("EXCEPTION in Task: " + currentTask, e, false);
        taskData.RemoveFromDSCheck();
        taskData.FreeResources();
        if (icloud!=null)
          icloud?.SendOutputToCloud(_manager, _configuration.ProcessFilesWithChunking);
        _manager.SetTaskInErrored(currentTask);

        if (taskData.Parent != null)
        {
          taskData.Parent.OneTaskFinished(currentTask);
          taskData.Parent.CheckCompleted(_manager);

          if (taskData.Parent.SkipWhenChildFails())
          {
            _psychoTaskKiller.KillTask(taskData.Parent.ParentId);
            _manager.SetTaskKilled(taskData.Parent.GetTask());
          }
        }
        return false;
      }
    }

    /// <summary>
    /// Returns five collectors for every task plus at most one for specific applications, chosen by
    /// substring of the lowercased TypeName. For example, "Civil3DExport" contains "civil" and gets
    /// the Acad collector. The AutoCAD/Civil test comes first, so a name that also contains "navis"
    /// still gets only that one.
    /// </summary>
    private IList<IOutputCollector> getTaskCollectors(DistributedTasks.Task currentTask, String artifactPath)
    {
      IList<IOutputCollector> rVal = new List<IOutputCollector>()
      {
        new GenericLogsCollector(currentTask, new CollectJournal(currentTask.LogFileName, true), (m, b) => log.Info(m)),
        new MetricsJsonOutputCollector(currentTask, artifactPath, (m, b) => log.Info(m)),
        new TaskOutputCollector(currentTask, true),
        new DeliverablesCollector(currentTask, (m, b) => log.Info(m)),
        new WindowsLogsCollector(true, (m, b) => log.Info(m))
      };
      if (currentTask.TypeName.ToLower().Contains("autocad") || currentTask.TypeName.ToLower().Contains("civil"))
      {
        rVal.Add(new GenericLogsCollector(currentTask, new CollectAcad(), (m, b) => log.Info(m)));
      }
      else if (currentTask.TypeName.ToLower().Contains("navis"))
      {
        rVal.Add(new GenericLogsCollector(currentTask, new CollectNavisworks(), (m, b) => log.Info(m)));
      }

      return rVal;
    }

    /// <summary>
    /// Take care of running what we believe to be a post task action.  This could be good...
    /// We could then run this to try and be smart as we have already handled that case. Or If we have
    /// not, we now have determined that we are not able to run the Post Task Action anyway so well fall to procesing 
    /// output files anyway.
    /// </summary>
    /// <param name="postTaskHandler">Post Task Action Handler</param>
    /// <param name="taskData">Task Data</param>
    /// <param name="currentTask">Current Task</param>
    /// <returns></returns>
    private PoachTaskActionResults poachTaskAction(PostTaskActionHandler postTaskHandler, WindowsTaskConsumerData taskData, DistributedTasks.Task currentTask)
    {
      bool poachedPTA = false;
      // Fetches the post task action stored for this task id. A handler that cannot handle it
      // leaves poachedPTA false and only logs a warning.
      TaskPostAction action = _manager.GetTaskPostAction(currentTask.Id);
      if (postTaskHandler.CanHandle(action))
      {
        //do 'er and we succeeded! Continue to normal completion.
        if (taskData.SecurityApi != null && !string.IsNullOrEmpty(taskData.SecurityApi.Name))
        {
          string user = "";
          string domain = "";
          ClarityUserUtils.SplitUserAndDomain(taskData.SecurityApi.UserName, ref user, ref domain);
          SafeAccessTokenHandle safeAccessTokenHandle = TokenUtilsSafe.GetUserTokenSafe(user, taskData.SecurityApi.Password, domain);
          log.Info(string.Format("Executing Post Task Action {0} as impersonated user  {1}", currentTask, taskData.SecurityApi.UserName));
          WindowsIdentity.RunImpersonated(safeAccessTokenHandle, delegate
          {
            poachedPTA = postTaskHandler.Execute(currentTask, action);
          });
        }
        else
        {
          poachedPTA = postTaskHandler.Execute(currentTask, action);
        }

        // On failure, a handler that will send files to the host only warns. Otherwise the task's
        // error message is prefixed and error number 902 is set.
        if (!poachedPTA)
        {
          string error = currentTask.ErrorMessage;
          if (postTaskHandler.SendFilesToHost)
          {
            log.Warn("Failed local post task action " + action.TypeName + "." + Environment.NewLine + error + ". Sending files to host.");
          }
          else
          {
            currentTask.ErrorMessage = "Failed local post task action " + action.TypeName + "." + Environment.NewLine + error;
            currentTask.ErrorNumber = 902;
          }
        }
      }
      else
      {
        log.Warn("Unable to handle the PTA : " + action.TypeName);
      }

      // Move and send-to-host flags come from the handler's state even when the action was not
      // handled.
      return new PoachTaskActionResults()
      {
        Success = poachedPTA,
        ProcessedMove = postTaskHandler.ProcessedMove,
        SendFilesToHost = postTaskHandler.SendFilesToHost
      };
    }

    /// <summary>
    /// Fetches this server's tasks, passing false to RetrieveMyTasks. When there are fewer than
    /// capacity, it removes any in-process container that has a child the server no longer lists as
    /// InProgress. Reverse buffers the entries first, so removing during the loop does not disturb
    /// it.
    /// </summary>
    private void checkQueuesAreValidWithRunningTasks()
    {
      // we always want "in progress" ones.
      IList<DistributedTasks.Task> myTasks = _manager.RetrieveMyTasks(false);
      if (myTasks.Count < BoundedCapacity)
      {
        log.Info(string.Format("Tasks were killed. Expected={0}, Found={1}. Cleanup Required: ", (ClaimedQueueCount + InProcessQueueCount), myTasks.Count));

        List<int> taskStillRunning = myTasks.Where(x => x.Status == DistributedTasks.TaskManagerConsts.TaskStatusEnum.InProgress).Select(x => x.Id).ToList();
        foreach (KeyValuePair<int, TaskDataContainer> keyValPair in _taskInProcessQueue.Reverse())
        {
          foreach (WindowsTaskConsumerData child in keyValPair.Value.TaskData)
          {
            if (!taskStillRunning.Contains(child.TaskId))
            {
              TaskDataContainer removed;
              if (_taskInProcessQueue.TryRemove(keyValPair.Key, out removed))
              {
                log.Info(string.Format("Removed task {0} from in-progress list.", child));
              }
              else
              {
                log.Info(string.Format("Failure to remove task {0} from in-progress list.", child));
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Only for a non-interactive service with IMS login. If the target type or any parameter value
    /// points at ProjectWise, it adds a warning to the task log. Execution still continues.
    /// </summary>
    private void addGenericLogging(Telsavia.PluginAPI.Task apiTask)
    {
      if (!Environment.UserInteractive && _configuration.UseIMSLogin)
      {
        if (apiTask.TargetType.ToLower() == "projectwise")
        {
          apiTask.AddToLog("Unable to use IMS login for Projectwise when running in non-interactive Windows Service mode. To use IMS login, stop the service and run from the Desktop shortcut for Windows Task Server", true);
          return;
        }
        else
        {
          TaskParameter value = apiTask.TaskParameters.FirstOrDefault(v => !string.IsNullOrEmpty(v.Value) && ProjectWiseServerUtils.IsProjectWiseTarget(v.Value));
          if (value != null)
          {
            apiTask.AddToLog("Unable to use IMS login for Projectwise when running in non-interactive Windows Service mode. To use IMS login, stop the service and run from the Desktop shortcut for Windows Task Server", true);
            return;
          }
        }
      }
    }

    /// <summary>
    /// Copies each log entry's timestamp and message into event entries and sends them in one call.
    /// Any exception is logged and swallowed, so a failed log upload never changes the task's
    /// result.
    /// </summary>
    private void sendTaskLogs(Telsavia.PluginAPI.Task t)
    {
      try
      {
        if (t.Logs != null && t.Logs.Count > 0)
        {
          log.Debug("Sending Task Log Data back for Task: " + t.Id);
          List<TaskEventLogEntry> taskEvents = new List<TaskEventLogEntry>();
          foreach (TaskLogEntry taskLog in t.Logs)
          {
            taskEvents.Add(new TaskEventLogEntry()
            {
              TimeStamp = taskLog.TimeStamp,
              Message = taskLog.Message
            });
          }
          _manager.SendTaskLogs(t.Id, taskEvents, false);
        }
      }
      catch (Exception e)
      {
        log.Info("Exception attempting to send back task logs for task: " + t.Id, e);
      }
    }

    /// <summary>
    /// quiet selects Info level; otherwise the exception is logged at Error level.
    /// </summary>
    private void logException(string msg, Exception ex, bool quiet)
    {
      if (quiet)
        log.Info(msg, ex);

      if (!quiet)
        log.Error(msg, ex);
    }

    /// <summary>
    /// Overload that defaults to quiet, Info-level logging.
    /// </summary>
    private void logException(string msg, Exception ex)
    {
      logException(msg, ex, true);
    }

    /// <summary>
    /// Logger named after the declaring type.
    /// </summary>
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
  }
}
