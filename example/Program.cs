using System;
using UnityEngine;

/// <summary>
/// Plays the engine's part with the stand-in's host side: a main camera, the manager, a board and a
/// dialog on the right half of the screen, then a few frames of touches and an Escape.
/// </summary>
public static class Program
{
	private static PPInputLayer board;
	private static PPInputLayer dialog;

	public static void Main()
	{
		new GameObject("Main Camera").AddComponent<Camera>().tag = "MainCamera";
		PPInputManager manager = PPInputManager.Instance;
		board = manager.CreateLayer(10f);
		dialog = manager.CreateLayer(20f);
		dialog.AreaCheckDelegate = p => p.x > 0f;

		Frame("finger 1 down on the left, finger 2 on the right", Finger(1, 200f, TouchPhase.Began), Finger(2, 600f, TouchPhase.Began));
		Frame("finger 2 moves", Finger(1, 200f, TouchPhase.Stationary), Finger(2, 700f, TouchPhase.Moved));
		Frame("both lift", Finger(1, 200f, TouchPhase.Ended), Finger(2, 700f, TouchPhase.Ended));
		Host.Keys.Add(KeyCode.Escape);
		Frame("Escape down");
		Host.Keys.Clear();
		Frame("Escape up");
		Host.Quit();
	}

	private static Touch Finger(int id, float x, TouchPhase phase)
	{
		return new Touch { fingerId = id, position = new Vector2(x, 300f), phase = phase };
	}

	private static void Frame(string what, params Touch[] touches)
	{
		Host.Frame(touches);
		Console.WriteLine("frame " + Time.frameCount + ": " + what);
		Print("board", board);
		Print("dialog", dialog);
	}

	private static void Print(string name, PPInputLayer layer)
	{
		Console.Write("  " + name + ": canceled " + layer.Canceled + ", touches");
		foreach (PPTouchInfo touch in layer.Touches)
			Console.Write(" [" + touch.State + " at " + touch.Position.x.ToString("0.00") + ", " + touch.Position.y.ToString("0.00") + "]");
		Console.WriteLine();
	}
}
