// The core, the SIP stand-in and the app each carry Polyfill's copy of this attribute and show it
// to the tests; the test assembly's own copy is the one the compiler takes.
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Method)]
internal sealed class ModuleInitializerAttribute : Attribute { }
