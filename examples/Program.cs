// Plays Unity's part: builds a scene of GameObjects, sends the messages Unity would, and prints where the bodies go.
using System;
using System.Linq;
using AldeTec;
using AldeTec.Unity;
using Unity.Mathematics;
using UnityEngine;

public static class Program
{
    // A rigid body on its own GameObject; the engine looks for its colliders on it and its children.
    private static GGRigidBody Body(string name, float x, float y, bool isKinematic)
    {
        var go = new GameObject(name);
        go.transform.position = new Vector2(x, y);
        var body = go.AddComponent<GGRigidBody>();
        body.isKinematic = isKinematic;
        return body;
    }

    public static void Main()
    {
        // The scene is built: as in Unity, AddComponent runs each component's Awake once.
        var ground = Body("Ground", 0f, -0.5f, isKinematic: false);
        ground.gameObject.AddComponent<GGBoxCollider>().size = new Vector2(20f, 1f);

        var ball = Body("Ball", -6f, 0.5f, isKinematic: true);
        ball.gameObject.AddComponent<GGCircleCollider>().radius = 0.5f;
        var sensorObject = new GameObject("Ball sensor");
        sensorObject.transform.SetParent(ball.transform);
        var sensor = sensorObject.AddComponent<GGCircleCollider>();
        sensor.radius = 1.5f;
        sensor.isTrigger = true;

        var crate = Body("Crate", 0f, 0.5f, isKinematic: true);
        crate.gameObject.AddComponent<GGBoxCollider>().size = new Vector2(1f, 1f);

        var pill = Body("Pill", 2f, 0.5f, isKinematic: true);
        pill.gameObject.AddComponent<GGCapsuleCollider>().size = new Vector2(2f, 1f);

        var bodies = new[] { ground, ball, crate, pill };

        // The manager comes last, so that its Awake finds the bodies and makes the world.
        var manager = new GameObject("Physics").AddComponent<GGPhysicsManager>();
        var world = GGPhysics.world;

        // A game script pushes the ball towards the crate.
        GGPhysics.SetVelocity(ball.entity, new float2(12f, 0f));

        for (int step = 0; step <= 100; step++)
        {
            if (step % 10 == 0)
                Console.WriteLine($"step {step,3}: " + string.Join("  ", bodies.Select(b => $"{b.name} {(Vector2)b.transform.position}")));

            if (step == 60)
            {
                // Someone edits the ball's collider in the inspector: Unity sends OnValidate.
                ball.GetComponent<GGCircleCollider>().radius = 1f;
                ball.SendMessage("OnValidate");
                Console.WriteLine("         the ball's radius is set to 1");
            }

            manager.SendMessage("FixedUpdate");
        }

        // The scene is unloaded: Unity sends OnDestroy.
        manager.SendMessage("OnDestroy");
        Console.WriteLine($"world disposed: {!world.isValid && GGPhysics.world == null}");
    }
}
