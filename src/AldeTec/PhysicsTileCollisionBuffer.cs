/*
 * Lets callers record tile collision edits as commands in a queue instead of changing the tile map
 * directly. Each method fills an EnqueuedTileCollision with an action and a tile and enqueues it
 * under the caller's index. PhysicsTileCollisionSystem builds this struct around its queue and
 * later applies the commands in a job.
 */
using GGECS;
using Unity.Mathematics;

namespace AldeTec
{
    internal struct PhysicsTileCollisionBuffer : IECSBuffer
    {
        public CommandBufferQueue<EnqueuedTileCollision> queue;

        public void EnqueueSetTileCollision(int2 tile, int layer, bool collision, int index)
        {
            var cmd = new EnqueuedTileCollision();
            cmd.action = TileCollisionAction.SetCollision;
            cmd.tile = tile;
            // The value field holds the layer here, the layer mask for SetCollisionLayers, and is
            // left at its default for RemoveCollision.
            cmd.value = layer;
            cmd.collision = collision;
            queue.Enqueue(cmd, index);
        }
        
        public void EnqueueSetTileCollisionLayers(int2 tile, int layerMask, int index)
        {
            var cmd = new EnqueuedTileCollision();
            cmd.action = TileCollisionAction.SetCollisionLayers;
            cmd.tile = tile;
            cmd.value = layerMask;
            queue.Enqueue(cmd, index);
        }

        public void EnqueueRemoveAllTileCollision(int2 tile, int index)
        {
            var cmd = new EnqueuedTileCollision();
            cmd.action = TileCollisionAction.RemoveCollision;
            cmd.tile = tile;
            queue.Enqueue(cmd, index);
        }
    }
}
