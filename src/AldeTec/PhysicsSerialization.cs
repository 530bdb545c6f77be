/*
 * Lets PhysicsEntity values be remapped during loading by passing the wrapped ECS entity through
 * the world's ECS remapper. It also offers PhysicsWorld users a shortcut to fetch that remapper.
 */
namespace AldeTec {
	using GGECS;
	using GGECS.Serialization;
	using Unity.Mathematics;
	using GGUtil.Serialization;
	
	public struct PhysicsEntityRemapper : IECSStructRemapper<PhysicsEntity>, IECSLoadRemapper {
		internal ECSEntityRemapper remapper;

		public PhysicsEntity Map(PhysicsEntity old) {
			return new PhysicsEntity(remapper.Map(old.ecsEntity));
		}
	}

	public static class PhysicsLoadExtensions {
		public static PhysicsEntityRemapper GetPhysicsEntityRemapper(this ECSRemapperCache cache, PhysicsWorld world) {
			return cache.GetWorldRemapper<PhysicsEntityRemapper>(world.ecsWorld);
		}
	}
}
