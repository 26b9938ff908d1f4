using System;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Values are compile-time constants, so callers embed them at their own build; changing them here
/// needs those callers rebuilt. The exception is GitCommitDate, which is read at run time.
/// </summary>
internal static class ThisAssembly
{
    /// <summary>
    /// Gets the configuration of the build, like 'Debug' or 'Release'.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The file version of the project.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.2.58917";

    /// <summary>
    /// The informational version of the project, including the commit id.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.2+e625b06b9a";

    /// <summary>
    /// The name of the project as defined by its `.*proj` file name.
    /// </summary>
    internal const string AssemblyName = "Resto.Front.Api.MivaNia";

    /// <summary>
    /// The full version of the project.
    /// </summary>
    internal const string AssemblyVersion = "1.0.0.0";

    /// <summary>
    /// The full sha-1 commit id of the build.
    /// </summary>
    internal const string GitCommitId = "e625b06b9ae06f921f19fa5ed3bfd13e4b71ff64";

    /// <summary>
    /// The date of the commit of the build.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(638326922560000000, DateTimeKind.Utc);

    /// <summary>
    /// Gets a value indicating whether the build was generated from an actual tagged version.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is public release; otherwise, <c>false</c>.
    /// </value>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// Gets a value indicating whether the version is a pre-release version.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// Matches AssemblyName here, but they are separate constants, so renaming the project does not
    /// update this one.
    /// </summary>
    internal const string RootNamespace = "Resto.Front.Api.MivaNia";
}
