/*
 * Serializable tuning values for the physics world, grouped under inspector headers for the world
 * grid, the tile map and the solver systems, with DEFAULT as a ready-made starting set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AldeTec {
    [Serializable]
    public struct PhysicsSettings {
        [Header("World")]
        public float gridCellSize;

        [Header("Tile")]
        public float tileMapCellSize;
        public float tileMapRotationDegrees;
        public float tileMapFriction;
        public List<TileInset> tileInsets;

        [Header("Systems")] 
        public int numOfVelocityIterations;
        public int numOfPositionIterations;
        public int framesPerSecond;
        public float globalMaxSpeed;

        /// <summary>
        /// Fields not set here keep their type defaults, so tileInsets stays null until it is
        /// assigned.
        /// </summary>
        public static PhysicsSettings DEFAULT => new() {
            numOfVelocityIterations = 10,
            numOfPositionIterations = 3,
            framesPerSecond = 50,
            gridCellSize = 10.0f,
            tileMapCellSize = 1.0f,
            tileMapRotationDegrees = -45.0f,
            tileMapFriction = 1.0f,
            globalMaxSpeed = 0f
        };
    }
}
