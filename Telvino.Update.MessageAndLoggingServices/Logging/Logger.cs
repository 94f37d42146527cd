/*
 * Appends timestamped, period-terminated lines to a UTF-8 log file one directory above the temp
 * folder, and can also forward exceptions to Sentry. The Sentry assembly is loaded by reflection
 * into its own AssemblyLoadContext. InitializeLoggingInIsolatedContext must run first: it caches
 * the Sentry types in static fields and calls SentrySdk.Init with options set by reflection,
 * including a before-send filter that adds user details. LogException writes to the file, then
 * captures through the cached SDK type once initialization has succeeded. Shutdown disposes the
 * Init result. Failures in the Sentry paths are written to the file as messages instead of being
 * thrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using Telvino.Update.MessageAndLoggingServices.Utility;
using Telvino.Update.SharedResources;
using Autodesk.Revit.Exceptions;

namespace Telvino.Update.MessageAndLoggingServices.Logging;

public static class Logger
{
		/// <summary>
		/// When true, Sentry initialization also runs outside production; otherwise non-production
		/// runs log to the file only.
		/// </summary>
		private static readonly   bool   _sentryCapturePluginDebug = false;
    /// <summary>
    /// The ".." segment places the log file in the parent of the temp directory rather than inside
    /// it.
    /// </summary>
    private static readonly   string _logFilePath              = Path.Combine( Path.GetTempPath(), "..", MessageAndLoggingServicesResources.LogFileName );
    /// <summary>
    /// Set only after Init returns without throwing and cleared by Shutdown; LogException checks it
    /// before any capture.
    /// </summary>
    private static            bool   _sentryInitialized        = false;
    /// <summary>
    /// Held in a static field so the load context and the assembly loaded into it stay referenced
    /// for the life of the process.
    /// </summary>
    private static            PackageLoadContext? _sentryLoadContext;
    private static            Type? _sentrySdkType;
    private static            Type? _sentryUserType;
    private static            Type? _sentryEventType;
    private static            object? _sentryDisposable;

    #region Logger logic

    /// <summary>
    /// Produces output like "[utc time] Boom Ns.Type:Run() at line(12), column(5).", with the time
    /// formatted by the current culture.
    /// </summary>
    private static string CreateExceptionMessage( Exception ex )
        => $"[{DateTime.UtcNow}] {ex.Message} {ex.GetExceptionInfo()}.\n";
        //[TimeStamp] + Exception Message. + StackTrace + [line and position].

    private static string CreateMessage( string message )
        => $"[{DateTime.UtcNow}] {message.TrimEnd( '.' )}.\n";
        // TrimEnd(".") - avoid "..", remove it if caller-code has dot
        //[TimeStamp] + Message.

    public static void LogException( this Exception ex )
    {
       // Skip cancellation exceptions.
       if ( ex.GetType() == typeof(System.OperationCanceledException) || ex.GetType() == typeof(Autodesk.Revit.Exceptions.OperationCanceledException) )
       {
           // The type test is exact, so subclasses of either cancellation exception do not match
           // and are still logged.
           return;
       }
       // The file is written before any Sentry capture, so the local record exists even if the
       // capture fails.
       File.AppendAllText( _logFilePath, CreateExceptionMessage( ex ), Encoding.UTF8 );

       // Until initialization succeeds, and after Shutdown, exceptions go only to the file.
       if ( _sentryInitialized )
       {
           CaptureExceptionInIsolatedContext( ex );
       }
    }

   

    /// <summary>
    /// TrimEnd removes every trailing dot before one is added, so "Wait..." becomes "Wait." and
    /// "Done" becomes "Done.".
    /// </summary>
    public static void LogMessage( string message )
        => File.AppendAllText( _logFilePath, CreateMessage( message ), Encoding.UTF8 );

    #endregion

    #region Sentry logic

    /// <summary>
    /// Loading through a separate context keeps this Sentry copy apart from any Sentry assembly
    /// already in the default context.
    /// </summary>
    private class PackageLoadContext : AssemblyLoadContext
    {
        private readonly string _packagePath;

        public PackageLoadContext( string packageName )
        {
            var executingDirectory = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location )!;
            // For the package name "Sentry", this resolves to Sentry.dll in the same directory as
            // this assembly.
            _packagePath = Path.Combine( executingDirectory, packageName + ".dll" );
        }

        internal Assembly Load()
        {
            return LoadFromAssemblyPath( _packagePath );
        }
    }

    public static void InitializeLoggingInIsolatedContext( string userId, string userName )
    {
        if ( !Resource.IsProductionEnvironment() && !_sentryCapturePluginDebug )
        {
            return;
        }

        try
        {
            _sentryLoadContext = new PackageLoadContext( "Sentry" );
            var sentryAssembly = _sentryLoadContext.Load();

            _sentrySdkType   = sentryAssembly.GetType( "Sentry.SentrySdk" );
            _sentryUserType  = sentryAssembly.GetType( "Sentry.SentryUser" );
            _sentryEventType = sentryAssembly.GetType( "Sentry.SentryEvent" );
            var sentryOptionsType = sentryAssembly.GetType( "Sentry.SentryOptions" );

            // The event and user types are not checked here; later code relies on them being
            // non-null.
            if ( _sentrySdkType == null || sentryOptionsType == null )
            {
                LogMessage( "Failed to load Sentry types" );
                return;
            }

            // Configure options
            var configureAction = typeof(Action<>).MakeGenericType( sentryOptionsType );
            // This looks up the Init overload that takes an Action of SentryOptions. If no such
            // overload is found, the Invoke below throws, the catch logs it, and the initialized
            // flag stays false.
            var initMethod      = _sentrySdkType.GetMethod( "Init", BindingFlags.Public | BindingFlags.Static, null, new[] { configureAction }, null );

            var optionsAction = new Action<object>( options =>
            {
                ConfigureSentryOptions( options, userId, userName );
            } );

            // The Action of object cannot be passed directly, so CreateDelegate rebinds its method
            // and closure to the closed Action type. This works because a method taking object can
            // bind to a delegate whose parameter type is a reference type.
            var optionsDelegate = Delegate.CreateDelegate( configureAction, optionsAction.Target, optionsAction.Method );

            // Call Init method
            _sentryDisposable = initMethod!.Invoke( null, new object[] { optionsDelegate } );

            // The value returned by Init was kept above so that Shutdown can dispose it.
            _sentryInitialized = true;
        }
        catch ( Exception ex )
        {
            // Any load or reflection failure ends here, and logging continues to the file only.
            LogMessage( "Failed to initialize Sentry: " + ex.Message );
        }
    }

    private static void ConfigureSentryOptions( object options, string userId, string userName )
    {
        try
        {
            // Set basic properties
            var optionsType = options.GetType();
            // The null-conditional calls skip any property this Sentry version lacks. The DSN
            // comes from the "SentryKey" resource variable.
            optionsType.GetProperty( "Dsn" )?.SetValue( options, Resource.GetVariable( "SentryKey" ) );
            optionsType.GetProperty( "Debug" )?.SetValue( options, true );
            optionsType.GetProperty( "TracesSampleRate" )?.SetValue( options, 1.0 );
            optionsType.GetProperty( "Environment" )?.SetValue( options, Resource.IsProductionEnvironment() ? "production" : "debug" );

            // Configure BeforeSend callback
            // First, get the SetBeforeSend method
            var beforeSendDelegateType = typeof(Func<,>).MakeGenericType( _sentryEventType!, _sentryEventType! );
            // If this overload is missing, the code returns after logging, and the option values
            // set above stay in effect.
            var setBeforeSendMethod    = optionsType.GetMethod( "SetBeforeSend", BindingFlags.Public | BindingFlags.Instance, null, new[] { beforeSendDelegateType }, null );

            if ( setBeforeSendMethod == null )
            {
                LogMessage( "SetBeforeSend method not found" );
                return;
            }

            // Create a function with the right signature for this Sentry version
            var processorType    = typeof(SentryEventProcessor<>).MakeGenericType( _sentryEventType! );
            // The processor is built with the user type so that Process can create user objects
            // without a compile-time reference to Sentry.
            var processorInstance = Activator.CreateInstance( processorType, userId, userName, _sentryUserType );
            var processMethod     = processorType.GetMethod( "Process", BindingFlags.Public | BindingFlags.Instance );

            // This binds Process(T) on the instance to Func<SentryEvent, SentryEvent>, which is
            // the signature SetBeforeSend expects.
            var beforeSendDelegate = Delegate.CreateDelegate( beforeSendDelegateType, processorInstance, processMethod );

            // Call the SetBeforeSend method
            setBeforeSendMethod.Invoke( options, new object[] { beforeSendDelegate } );
        }
        catch ( Exception ex )
        {
            LogMessage( "Error configuring Sentry options: " + ex.Message );
        }
    }

    /// <summary>
    /// The class is generic over the event type so that Process can match the Func signature when
    /// it is closed by reflection.
    /// </summary>
    private class SentryEventProcessor<T> where T : class
    {
        private readonly string _userId;
        private readonly string _userName;
        private readonly Type   _userType;

        public SentryEventProcessor( string userId, string userName, Type userType )
        {
            _userId   = userId;
            _userName = userName;
            _userType = userType;
        }

        /// <summary>
        /// Returning null drops the event. Events are sent only when the exception's stack trace
        /// text contains "Telvino", so host exceptions are filtered out.
        /// </summary>
        public T? Process( T sentryEvent )
        {
            try
            {
                // Skip all events that do not come from the plugin
                dynamic e                = sentryEvent;
                dynamic? exception       = e.Exception;
                dynamic? stackTrace      = exception?.StackTrace;
                // If the event has no exception, or the exception has no stack trace, the
                // comparison gives null, so the event is dropped.
                if ( stackTrace?.Contains( "Telvino" ) != true )
                    return null;

                // Set user information
                dynamic user = Activator.CreateInstance( _userType );
                // Each kept event gets a new user object holding the id and name given at
                // initialization.
                user.Id       = _userId;
                user.Username = _userName;
                e.User    = user;

                return sentryEvent;
            }
            catch ( Exception ex )
            {
                LogMessage( "Error processing Sentry event: " + ex.Message );
                // On failure the event is still returned, so it is sent with whatever changes were
                // made before the error.
                return sentryEvent;
            }
        }
    }

    private static void CaptureExceptionInIsolatedContext( Exception ex )
    {
        try
        {
            // The CaptureException overload is looked up on every call. If the SDK type or the
            // method is missing, the method returns without logging anything.
            var captureMethod = _sentrySdkType?.GetMethod( "CaptureException", new[] { typeof( Exception ) } );
            if ( captureMethod == null )
                return;

            captureMethod.Invoke( null, new object[] { ex } );
        }
        catch ( Exception captureEx )
        {
            LogMessage( "Failed to capture exception in Sentry: " + captureEx.Message );
        }
    }

    /// <summary>
    /// Disposes the Sentry SDK and stops sending exceptions to it.
    /// </summary>
    public static void Shutdown()
    {
        try
        {
            // Dispose Sentry
            if ( _sentryDisposable != null )
            {
                ( _sentryDisposable as IDisposable )?.Dispose();
                // Clearing the flag makes later LogException calls write only to the file.
                _sentryInitialized = false;
            }
        }
        catch ( Exception ex)
        {
            LogMessage( "Error during Sentry shutdown: " + ex.Message );
        }
    }

    #endregion
}
