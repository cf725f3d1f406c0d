// Stand-in for UnityEngine's static services (Time, Random, Input, Cursor, GUI, Screen, Debug, Resources, Application), written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None, F3 }
    public enum CursorLockMode { None, Locked }

    public static class Time
    {
        public static float time => (float)(StandIn.InFixed ? StandIn.FixedNow : StandIn.Now);
        public static float deltaTime => StandIn.InFixed ? fixedDeltaTime : StandIn.FrameCount > 0 ? StandIn.FrameTime : 0f;
        public static float fixedDeltaTime => 0.02f;
        public static float unscaledTime => (float)StandIn.Now;
        public static int frameCount => StandIn.FrameCount;
    }

    public static class Random
    {
        public static float value => (float)StandIn.Rng.NextDouble();
        /// <summary>
        /// This never returns maxInclusive, since NextDouble stays below one; Unity's float Range
        /// can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : StandIn.Rng.Next(minInclusive, maxExclusive);
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => StandIn.KeysDown.Contains(key);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public static class GUI
    {
        /// <summary>
        /// This draws nothing and only records the text.
        /// </summary>
        public static void Box(Rect position, string text) => StandIn.ScreenLines.Add(text);
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed here, while Unity reports the real screen or window size.
        /// </summary>
        static readonly int w = 1920, h = 1080;
        public static int width => w;
        public static int height => h;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => Console.WriteLine($"Warning: {message} ({context})");
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new();

        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var asset) && asset ? asset as T : null;

        // stand-in only: what Load returns for path; a GameObject becomes a prefab asset
        public static void Register(string path, Object asset)
        {
            if (asset is GameObject go) StandIn.MakeAsset(go);
            assets[path] = asset;
        }
    }

    public static class Application
    {
        /// <summary>
        /// This is always true here, while Unity gives false outside play mode.
        /// </summary>
        public static bool isPlaying => true;
    }
}
