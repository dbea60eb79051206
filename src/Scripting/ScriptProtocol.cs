/*
 * Fixed caps for the script protocol, counted in bytes, modules or nesting levels, alongside the
 * string error codes returned when a script request breaks a cap or fails.
 */
namespace RvtMcp.Scripting;

public static class ScriptLimits {
    public const int ProtocolVersion = 1;
    public const int IdentityVersion = 1;
    /// <summary>
    /// 512 KiB, which is half of RawDataBytes (1 MiB).
    /// </summary>
    public const int DataBytes = 512 * 1024;
    public const int RawDataBytes = 1024 * 1024;
    /// <summary>
    /// Each module is capped at 64 KiB. Thirty-two modules of that size would total 2 MiB, above
    /// ResolvedModuleBytes of 256 KiB, so the combined cap is reached first.
    /// </summary>
    public const int ModuleBytes = 64 * 1024;
    public const int ModuleCount = 32;
    public const int ResolvedModuleBytes = 256 * 1024;
    public const int DependencyDepth = 16;
    public const int JsonDepth = 64;
    public const int WireBytes = 1024 * 1024;
}

public static class ScriptErrorCodes {
    public const string CapabilityRequired = "SCRIPT_CAPABILITY_REQUIRED";
    public const string InputInvalid = "SCRIPT_INPUT_INVALID";
    public const string DataTooLarge = "SCRIPT_DATA_TOO_LARGE";
    public const string RequestTooLarge = "REQUEST_TOO_LARGE";
    public const string EntrypointMismatch = "SCRIPT_ENTRYPOINT_MISMATCH";
    public const string CompileFailed = "SCRIPT_COMPILE_FAILED";
    public const string CompilerUnavailable = "SCRIPT_COMPILER_UNAVAILABLE";
    public const string TaskResultRequired = "TASK_RESULT_REQUIRED";
    public const string TaskFailed = "TASK_FAILED";
    public const string ModuleNotFound = "MODULE_NOT_FOUND";
    public const string ModuleCycle = "MODULE_CYCLE";
    public const string ModuleLimitExceeded = "MODULE_LIMIT_EXCEEDED";
    public const string ModuleConflict = "MODULE_CONFLICT";
    public const string ModuleChanged = "MODULE_CHANGED";
    public const string ModuleInUse = "MODULE_IN_USE";
    public const string ModuleStoreCorrupt = "MODULE_STORE_CORRUPT";
    public const string SourceNotStorable = "SCRIPT_SOURCE_NOT_STORABLE";
}
