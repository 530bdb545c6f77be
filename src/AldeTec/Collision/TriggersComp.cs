/*
 * Component holding an entity's trigger colliders in a ValueTypeList4.
 */
using GGECS;
using GGUtil.Misc;

namespace AldeTec.Collision
{
	internal struct TriggersComp : IECSComponent
	{
		public ValueTypeList4<ColliderComp> triggers;
	}
}
