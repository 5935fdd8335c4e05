// Stand-in for the engine's UI and TextMeshPro parts, which no registry serves here. Nothing is drawn,
// so text is measured plainly.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.Rendering
{
	public enum GraphicsDeviceType { Null, Vulkan }
}

namespace UnityEngine.UI
{
	public class Graphic : Component
	{
		public RectTransform rectTransform => (RectTransform)transform;
	}

	public class Image : Graphic
	{
		public Sprite sprite;
	}

	public class RectMask2D : Component
	{
		public Vector4 padding;
	}
}

namespace TMPro
{
	public class TMP_Text : Graphic
	{
		public string text = "";
		public float fontSize = 36f, paragraphSpacing;
		public Vector4 margin;

		/// <summary>The height the text takes wrapped at the width: tags take no room, a character is
		/// half the font size wide and a line the font size high, and paragraphSpacing, in hundredths
		/// of the font size, comes between paragraphs.</summary>
		public Vector2 GetPreferredValues(string text, float width, float height)
		{
			string[] paragraphs = Regex.Replace(text, "<[^>]*>", "").Split('\n');
			int perLine = Math.Max(1, (int)(width / (fontSize / 2f)));
			int lines = paragraphs.Sum(paragraph => Math.Max(1, (paragraph.Length + perLine - 1) / perLine));
			return new Vector2(width, lines * fontSize + (paragraphs.Length - 1) * paragraphSpacing / 100f * fontSize);
		}
	}

	public class TextMeshProUGUI : TMP_Text { }

	public class TMP_InputField : Component
	{
		public string text = "";
		public Graphic placeholder;
		public float pointSize;
		public int characterLimit;
		public RectTransform textViewport;
	}
}
