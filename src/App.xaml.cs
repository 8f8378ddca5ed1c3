/*
 * Uses a named mutex to keep a second running copy from continuing, and turns any exception that
 * reaches the dispatcher unhandled into a CrashReport before shutting down. The constructor runs
 * first and decides whether this instance carries on. OnStartup then attaches the handler. The
 * handler copies the exception and up to three inner levels into an ErrorDetail chain and passes
 * the report to DiagnosticsHelper.
 */
using System;
using System.Windows;
using System.Windows.Resources;
using System.Windows.Markup;
using System.Windows.Controls;
using UsabilityStudio.ServiceClasses;
using UsabilityStudio.Classes;
using UsabilityStudio.Properties;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Ink;
using System.Globalization;
using System.Threading;

namespace UsabilityStudio
{
  public partial class App : Application
  {
      /// <summary>
      /// Holds the named mutex for as long as the App object lives; this instance asks for initial
      /// ownership when it creates it.
      /// </summary>
      private Mutex mtx;

      public App()
      {
          bool appCreated;
          // appCreated is false when a mutex with this name already exists, for example one held
          // by another running process of the app, and that case shuts this instance down.
          mtx = new Mutex(true, UsabilityStudio.Properties.Resources.TextUsabilityStudio, out appCreated);

          if (!appCreated)
          {
              Application.Current.Shutdown();
          }
          else
          {
              // Only the instance that keeps running sets resource lookups to the user's current
              // culture.
              UsabilityStudio.Properties.Resources.Culture = CultureInfo.CurrentCulture;
          }
      }

      protected override void OnStartup(StartupEventArgs e)
      {
          // Registered before base.OnStartup, so exceptions from Startup event handlers that it
          // invokes are already covered.
          Application.Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
          base.OnStartup(e);
      }

      void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
      {
          CrashReport report = new CrashReport();

          report.Error = new ErrorDetail
          {
              Message = e.Exception.Message,
              StackTrace = e.Exception.StackTrace
          };

          // The outer exception and at most three inner levels are copied; anything nested deeper
          // does not appear in the report.
          if (null != e.Exception.InnerException)
          {
              ErrorDetail ex_1 = new ErrorDetail()
              {
                  Message = e.Exception.InnerException.Message,
                  StackTrace = e.Exception.InnerException.StackTrace

              };
              report.Error.InnerError = ex_1;

              if (null != e.Exception.InnerException.InnerException)
              {
                  ErrorDetail ex_2 = new ErrorDetail()
                  {
                      Message = e.Exception.InnerException.InnerException.Message,
                      StackTrace = e.Exception.InnerException.InnerException.StackTrace
                  };

                  ex_1.InnerError = ex_2;

                  if (null != e.Exception.InnerException.InnerException.InnerException)
                  {
                      ErrorDetail ex_3 = new ErrorDetail()
                      {
                          Message = e.Exception.InnerException.InnerException.InnerException.Message,
                          StackTrace = e.Exception.InnerException.InnerException.InnerException.StackTrace
                      };

                      ex_2.InnerError = ex_3;
                  }
              }
          }
          
          // The report is sent before the shutdown call, and the application then exits rather
          // than continuing after the failure.
          DiagnosticsHelper.sendCrashReport(report);

          Application.Current.Shutdown();
      }
  }
}
