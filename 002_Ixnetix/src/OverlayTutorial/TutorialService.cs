/*
 * Runs a list of TutorialStep in order through one OverlayControl, whose message window calls
 * nextStep, prevStep and forcedStopTutorial on this service. Steps are added with AddStep and run
 * with StartTutorial. _currentStepIndex is -1 before the first step, and inProcessTutorial marks a
 * running tutorial. Each advance runs the finished step's OnStepCompleted before the next step is
 * shown. After the last step, the overlay is reset and TutorialCompleted is raised.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace OverlayTutorial
{
  public class TutorialStep
  {
    public string Description { get; set; }
    public UIElement TargetElement { get; set; }
    public Action OnStepCompleted { get; set; }
    public bool needNextButton { get; set; }
    public bool needPrevButton { get; set; }
    public bool needSkipStep { get; set; }
  }

  public class TutorialService
  {
    public delegate void TutorialCompletedDelegate();
    public TutorialCompletedDelegate TutorialCompleted;
    public TutorialCompletedDelegate ForcedTutorialCompleted;

    private readonly List<TutorialStep> _steps;
    private int _currentStepIndex;
    public bool inProcessTutorial = false;

    private OverlayControl _overlayControl;
    /// <summary>
    /// The setter moves the three handlers from the old control to the new one. The new value must
    /// not be null, because it is used at once.
    /// </summary>
    private OverlayControl OverlayControlElement
    {
      get { return _overlayControl; }
      set
      {
        if (_overlayControl != null)
        {
          _overlayControl.overlayMessageWindow.nextStep -= nextStep;
          _overlayControl.overlayMessageWindow.prevStep -= prevStep;
          _overlayControl.overlayMessageWindow.forcedStopTutorial -= forcedStopTutorial;
        }
        _overlayControl = value;
        _overlayControl.overlayMessageWindow.nextStep += nextStep;
        _overlayControl.overlayMessageWindow.prevStep += prevStep;
        _overlayControl.overlayMessageWindow.forcedStopTutorial += forcedStopTutorial;
      }
    }

    public TutorialService(OverlayControl overlayControl)
    {
      _steps = new List<TutorialStep>();

      OverlayControlElement = overlayControl;
      // -1 means no step is shown yet, so the first nextStep moves to 0 without a completion
      // callback.
      _currentStepIndex = -1;
    }

    /// <summary>
    /// Clears the running flag and the steps but leaves the overlay as it is.
    /// </summary>
    public void ClearStep()
    {
      inProcessTutorial = false;
      _steps.Clear();
      _currentStepIndex = -1;
    }

    public void AddStep(TutorialStep step)
    {
      _steps.Add(step);
    }

    /// <summary>
    /// Ignored when there are no steps or a run is already in progress. Otherwise starts from the
    /// first step.
    /// </summary>
    public void StartTutorial()
    {
      if (_steps.Count > 0)
      {
        if (inProcessTutorial == false)
        {
          inProcessTutorial = true;
          _currentStepIndex = -1;
          nextStep();
        }
      }
    }

    /// <summary>
    /// Raises ForcedTutorialCompleted, not TutorialCompleted; the next StartTutorial begins anew.
    /// </summary>
    public void forcedStopTutorial()
    {
      _overlayControl.reset();
      inProcessTutorial = false;
      ForcedTutorialCompleted?.Invoke();
    }

    public void nextStep()
    {
      if (_currentStepIndex >= 0)
      {
        // The guard skips this callback on the first advance from -1.
        _steps[_currentStepIndex].OnStepCompleted?.Invoke();
      }

      _currentStepIndex++;

      // Example: with 3 steps, advancing from index 2 gives 3, which is not below Count, so the
      // tutorial ends.
      if (_currentStepIndex < _steps.Count)
      {
        _overlayControl.reset();
        // A skip step leaves the overlay hidden and nothing here advances it, so other code must
        // call nextStep.
        _overlayControl.PositionOverlay(
          _steps[_currentStepIndex].TargetElement, 
          _steps[_currentStepIndex].Description,
          _steps[_currentStepIndex].needNextButton,
          _steps[_currentStepIndex].needPrevButton,
          _steps[_currentStepIndex].needSkipStep);
      }
      else
      {
        _overlayControl.reset();
        inProcessTutorial = false;
        TutorialCompleted?.Invoke();
      }
    }

    /// <summary>
    /// Going back runs no OnStepCompleted, and the index is never allowed below 0.
    /// </summary>
    public void prevStep()
    {
      _currentStepIndex--;

      if (_currentStepIndex < 0)
      {
        _currentStepIndex = 0;
      }

      _overlayControl.reset();
      // Skip is forced to false, so a skip step reached by going back is shown instead of hidden.
      _overlayControl.PositionOverlay(
        _steps[_currentStepIndex].TargetElement,
        _steps[_currentStepIndex].Description,
        _steps[_currentStepIndex].needNextButton,
        _steps[_currentStepIndex].needPrevButton,
        false);
    }
  }
}
