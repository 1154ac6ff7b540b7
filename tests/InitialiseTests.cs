/*
 * Tests DataAbstractor.Initialise by running each private scenario method through RunFresh. One
 * scenario checks that mappings run and that a second call does nothing. Another checks that an
 * incomplete map makes Initialise throw a MapException naming the unmapped fields. A third checks
 * that EnforcePreMapping blocks maps made after Initialise. Each public Fact only chooses which
 * scenarios run, and each scenario starts from untouched static state.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using Xunit;

namespace DataAbstractor.Tests
{
    /// <summary>
    /// Initialise runs once per process and its state is static, so each case runs in a fresh load
    /// context holding new copies of DataAbstractor and of this assembly.
    /// </summary>
    public class InitialiseTests
    {
        public class InitEntity
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public class InitDto
        {
            public int Id { get; set; }
            public string Label { get; set; }
        }

        public class Unmapped
        {
            public string A { get; set; }
            public string B { get; set; }
        }

        /// <summary>
        /// Initialise finds this class in the freshly loaded copy of this assembly and runs it,
        /// which registers the Name to Label rule.
        /// </summary>
        public class InitMapping : IDataAbstractorMapping
        {
            public void InitialiseMapping()
            {
                DataAbstractor.Map<InitDto, InitEntity>().From(d => d.Label).To(s => s.Name);
            }
        }

        /// <summary>
        /// Cannot be instantiated and sits beside InitMapping, so the scenarios pass only if
        /// Initialise gets past it without failing.
        /// </summary>
        public abstract class AbstractMapping : IDataAbstractorMapping
        {
            public abstract void InitialiseMapping();
        }

        [Fact]
        public void InitialiseRunsMappingsAndRejectsIncompleteMaps()
        {
            RunFresh(nameof(RunsMappingsOnce));
            // This scenario needs its own context, because in the first one Initialise has already
            // run and would not check the incomplete map.
            RunFresh(nameof(RejectsIncompleteMaps));
        }

        [Fact]
        public void EnforcePreMappingAllowsOnlyMapsMadeByInitialise()
        {
            RunFresh(nameof(EnforcesPreMapping));
        }

        private static void RunsMappingsOnce()
        {
            DataAbstractor.Initialise();
            // Label "n" can only come from InitMapping, so this proves the mapping ran.
            Assert.Equal("n", new InitEntity { Name = "n" }.To<InitDto>().Label);

            // A second full run would reject this incomplete map.
            DataAbstractor.Map<Unmapped, InitEntity>();
            // Returning without an exception is the assertion.
            DataAbstractor.Initialise();
        }

        private static void RejectsIncompleteMaps()
        {
            // Unmapped has A and B and InitEntity has neither, so both names appear in the
            // message.
            DataAbstractor.Map<Unmapped, InitEntity>();

            var exception = Assert.Throws<MapException>(() => DataAbstractor.Initialise());

            Assert.EndsWith("Please map the fields: A, B", exception.Message);
        }

        private static void EnforcesPreMapping()
        {
            DataAbstractor.EnforcePreMapping = true;
            try
            {
                DataAbstractor.Initialise();

                // Initialise has already run, so declaring any further map throws.
                Assert.Throws<MapException>(() => DataAbstractor.Map<InitDto, InitEntity>());
                // No mapping declared InitEntity to InitEntity, so even a copy between identical
                // types is refused.
                Assert.Throws<MapException>(() => new InitEntity().DeepCopyFrom(new InitEntity()));
                Assert.Equal("n", new InitDto().DeepCopyFrom(new InitEntity { Name = "n" }).Label);
            }
            finally
            {
                DataAbstractor.EnforcePreMapping = false;
            }
        }

        /// <summary>
        /// Loads this test assembly again from its file into a new FreshContext and invokes the
        /// named private static method in that copy. Reflection wraps any exception in
        /// TargetInvocationException. Rethrowing the inner one through ExceptionDispatchInfo keeps
        /// its stack trace, so xUnit reports the original assertion failure or MapException.
        /// </summary>
        private static void RunFresh(string methodName)
        {
            var context = new FreshContext();
            var assembly = context.LoadFromAssemblyPath(typeof(InitialiseTests).Assembly.Location);
            // The type is looked up by name in the new assembly, because typeof here refers to the
            // copy in the default context.
            var method = assembly.GetType(typeof(InitialiseTests).FullName).GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                method.Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private class FreshContext : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName assemblyName)
            {
                // Gives the context its own DataAbstractor.dll from the output folder, and with it
                // separate static state. Returning null for any other assembly lets the default
                // context resolve it, so xUnit and framework assemblies stay shared.
                return assemblyName.Name == "DataAbstractor" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "DataAbstractor.dll")) : null;
            }
        }
    }
}
