// Stand-in for the Unity engine, which no registry serves here: plain objects, components and rect
// layout, enough for the plug-in's code to run. Nothing is drawn; the host runs the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine;

public class GameObject
{
	private readonly List<Component> _components = new();

	public GameObject(string name)
	{
		this.name = name;
		transform = AddComponent<RectTransform>();
	}

	public string name { get; }
	public RectTransform transform { get; }
	public bool activeSelf { get; private set; } = true;

	public void SetActive(bool value) => activeSelf = value;

	public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

	/// <summary>Creates the component on this object and, as the engine does, runs its Awake at once,
	/// public or private.</summary>
	public Component AddComponent(Type type)
	{
		var component = (Component)Activator.CreateInstance(type, true);
		component.gameObject = this;
		_components.Add(component);
		type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
		return component;
	}

	public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();
}

public class Component
{
	public GameObject gameObject { get; internal set; }
	public Transform transform => gameObject.transform;

	public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
}

public class MonoBehaviour : Component { }

public class Transform : Component
{
	private readonly List<Transform> _children = new();

	public Transform parent { get; private set; }

	public void SetParent(Transform value)
	{
		parent = value;
		value._children.Add(this);
	}

	/// <summary>Finds a direct child by its object's name.</summary>
	public Transform Find(string name) => _children.FirstOrDefault(child => child.gameObject.name == name);
}

public class RectTransform : Transform
{
	public Vector2 anchorMin, anchorMax, pivot = new(0.5f, 0.5f), anchoredPosition, sizeDelta;

	// Each offset is an edge relative to the anchors; setting one moves that edge alone.
	public Vector2 offsetMin
	{
		get => anchoredPosition - sizeDelta * pivot;
		set
		{
			Vector2 move = value - offsetMin;
			sizeDelta -= move;
			anchoredPosition += move * (Vector2.one - pivot);
		}
	}

	public Vector2 offsetMax
	{
		get => anchoredPosition + sizeDelta * (Vector2.one - pivot);
		set
		{
			Vector2 move = value - offsetMax;
			sizeDelta += move;
			anchoredPosition += move * pivot;
		}
	}

	public Rect rect
	{
		get
		{
			Vector2 size = parent is RectTransform box ? box.rect.size * (anchorMax - anchorMin) + sizeDelta : sizeDelta;
			return new Rect { width = size.x, height = size.y };
		}
	}
}

public struct Rect
{
	public float width, height;

	public Vector2 size => new(width, height);
}

public struct Vector2
{
	public float x, y;

	public Vector2(float x, float y)
	{
		this.x = x;
		this.y = y;
	}

	public static Vector2 zero => default;
	public static Vector2 one => new(1f, 1f);

	public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
	public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
	// As the engine's, this multiplies each component by the other's.
	public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
}

public struct Vector2Int
{
	public int x, y;

	public Vector2Int(int x, int y)
	{
		this.x = x;
		this.y = y;
	}
}

public struct Vector4
{
	public static Vector4 zero => default;
}

public static class Mathf
{
	public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
	public static float Clamp01(float value) => Math.Min(Math.Max(value, 0f), 1f);
	public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
	public static int Max(int a, int b) => Math.Max(a, b);
}

// The host sets the screen's size and each frame's length.
public static class Screen
{
	public static int width = 1920, height = 1080;
}

public static class Time
{
	public static float deltaTime;
}

public static class Application
{
	public static bool isBatchMode = Environment.GetCommandLineArgs().Contains("-batchmode");
}

public static class SystemInfo
{
	public static GraphicsDeviceType graphicsDeviceType = Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
}

public class CanvasGroup : Component
{
	public float alpha = 1f;
	public bool blocksRaycasts = true;
}

public class Sprite { }
