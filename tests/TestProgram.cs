using Xunit.Runner.InProc.SystemConsole;

/// <summary>
/// Runs the tests as the generated entry point does, without the watch for foreground threads
/// that it leaves running on the thread pool: under Mono that watch at times makes the exit abort.
/// </summary>
public static class TestProgram
{
  public static int Main(string[] args)
  {
    using (var runner = new ConsoleRunner(args))
      return runner.EntryPoint().GetAwaiter().GetResult();
  }
}
