/*
 * Shared store for the entity-pair and entity-tile contact lists, of the types the collision
 * systems fill each pass.
 */
using GGECS;
using AldeTec.Collision;
using Unity.Collections;

namespace AldeTec
{
	internal struct PhysicsContactDatabase : IECSExternalData
	{
		public NativeList<EntityContact> entityContacts;
		public NativeList<TileMapContact> tileMapContacts;
	}
}
