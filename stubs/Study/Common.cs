// Stand-in for the Melmedex study application's common parts: features, repositories, the resolver
// and the client of the solver manager service.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Study.Core.Objects;

namespace Melmedex.Study.Common
{
    /// <summary>
    /// Feature flags; a feature is off unless the host turns it on.
    /// </summary>
    public class Features
    {
        private readonly HashSet<string> _enabledFeatures = new HashSet<string>();

        /// <summary>The flags in force.</summary>
        public static Features Current { get; } = new Features();

        /// <summary>The state of the named feature.</summary>
        public FeatureState GetFeatureState(string featureName)
        {
            return new FeatureState(_enabledFeatures.Contains(featureName));
        }

        /// <summary>Turns the named feature on or off.</summary>
        public void SetFeatureState(string featureName, bool isEnabled)
        {
            if (isEnabled)
            {
                _enabledFeatures.Add(featureName);
            }
            else
            {
                _enabledFeatures.Remove(featureName);
            }
        }
    }

    /// <summary>
    /// The state of a feature.
    /// </summary>
    public class FeatureState
    {
        /// <summary>Wraps the given state.</summary>
        public FeatureState(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        /// <summary>Whether the feature is on.</summary>
        public bool IsEnabled { get; }
    }
}

namespace Melmedex.Study.Common.ExtensionMethod
{
    /// <summary>
    /// Extensions of sequences.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>Whether the sequence has no item.</summary>
        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            return !source.Any();
        }
    }
}

namespace Melmedex.Study.Common.Pattern
{
    /// <summary>
    /// A registry of metadata, one instance per repository type; the host fills its items.
    /// </summary>
    public abstract class Repository<TRepository, TMetadata> : IEnumerable<TMetadata>
        where TRepository : Repository<TRepository, TMetadata>, new()
    {
        /// <summary>The repository.</summary>
        public static TRepository Instance { get; } = new TRepository();

        /// <summary>The registered metadata.</summary>
        public ICollection<TMetadata> Items { get; } = new List<TMetadata>();

        public IEnumerator<TMetadata> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Melmedex.Study.IoC.AimDependencyResolver
{
    /// <summary>
    /// Hands out the instance registered for a type, or one it makes and keeps.
    /// </summary>
    public static class Resolver
    {
        private static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();

        /// <summary>Registers the instance for T.</summary>
        public static void Register<T>(T instance)
        {
            Instances[typeof(T)] = instance;
        }

        /// <summary>The instance registered for T, else a new one made with T's parameterless constructor and kept.</summary>
        public static T Resolve<T>()
        {
            if (!Instances.TryGetValue(typeof(T), out var instance))
            {
                Instances[typeof(T)] = instance = Activator.CreateInstance<T>();
            }

            return (T)instance;
        }
    }
}

namespace Melmedex.Study.SolverManager
{
    /// <summary>
    /// The client of the solver manager service.
    /// </summary>
    public class SolverManagerClient
    {
        /// <summary>The client.</summary>
        public static SolverManagerClient Instance { get; } = new SolverManagerClient();

        /// <summary>What the solvers can do.</summary>
        public SolverInventory Inventory { get; } = new SolverInventory();

        /// <summary>The solver states.</summary>
        public SolverStateProvider StateProvider { get; } = new SolverStateProvider();
    }

    /// <summary>
    /// Which physics may be combined, from upstream to downstream.
    /// </summary>
    public class SolverInventory
    {
        private static readonly HashSet<(PhysicsType Upstream, PhysicsType Downstream)> ValidCombinations =
            new HashSet<(PhysicsType Upstream, PhysicsType Downstream)>
            {
                (PhysicsType.Fluid, PhysicsType.Fluid),
                (PhysicsType.Fluid, PhysicsType.Structural),
                (PhysicsType.Fluid, PhysicsType.Thermal),
                (PhysicsType.Structural, PhysicsType.Structural),
                (PhysicsType.Structural, PhysicsType.Fluid),
                (PhysicsType.Thermal, PhysicsType.Structural),
                (PhysicsType.Thermal, PhysicsType.Fluid)
            };

        /// <summary>Whether upstream physics may feed downstream physics.</summary>
        public bool IsValidPhysicsRegionCombination(PhysicsType upstream, PhysicsType downstream)
        {
            return ValidCombinations.Contains((upstream, downstream));
        }
    }

    /// <summary>
    /// Keeps what the solvers were told of tasks.
    /// </summary>
    public class SolverStateProvider
    {
        private readonly List<UserObject> _refreshedObjects = new List<UserObject>();

        /// <summary>The root objects of the tasks refreshed, in order.</summary>
        public IEnumerable<UserObject> RefreshedObjects => _refreshedObjects;

        /// <summary>Records that the task of the root object was refreshed.</summary>
        public void HandleTaskRefreshed(UserObject rootObject)
        {
            _refreshedObjects.Add(rootObject);
        }
    }
}
