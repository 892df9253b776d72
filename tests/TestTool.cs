using System;
using Ralvaro;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralvaro.Tests
{
    // A tool whose run is the test's own action, for the frame's rules.
    public sealed class TestTool : Tool
    {
        private readonly Action<ToolContext> run;
        public TestTool(Action<ToolContext> run) { this.run = run; }
        public override string Id { get { return "test"; } }
        public override string Name { get { return "Deneme"; } }
        public override string ReportPrefix { get { return "Deneme"; } }
        public override void Run(ToolContext ctx) { run(ctx); }
    }
}
