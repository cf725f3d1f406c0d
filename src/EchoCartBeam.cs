/*
 * Draws a grab beam from the Echo's grip origin to its cart grip point while the controller
 * reports a cart grip. The LineRenderer is built on first need by copying the styling of the
 * player avatar's PhysGrabBeam. It runs in LateUpdate at a late execution order, so it reads
 * positions after they are updated. The component owns the copied material and the beam object,
 * and OnDestroy removes both.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RepoEnemyMod;

[DefaultExecutionOrder(12000)]
public sealed class EchoCartBeam : MonoBehaviour
{
	private EchoController brain;

	private EchoAppearance appearance;

	private LineRenderer line;

	private Material material;

	public bool Visible
	{
		get
		{
			// Reads false until the line has been created.
			if (line)
			{
				return line.enabled;
			}
			return false;
		}
	}

	private void Awake()
	{
		brain = GetComponent<EchoController>();
		appearance = GetComponent<EchoAppearance>();
	}

	private void LateUpdate()
	{
		// The line is hidden, not destroyed, so it can be reused when gripping resumes.
		if (!brain.CartGripping || !appearance.GripOrigin || GetComponent<EchoMotor>().IsTumbling)
		{
			if (line)
			{
				line.enabled = false;
			}
			return;
		}
		if (!line)
		{
			GameObject avatarPrefab = Resources.Load<GameObject>("PlayerAvatar");
			PhysGrabBeam sourceBeam = avatarPrefab ? avatarPrefab.GetComponentInChildren<PhysGrabBeam>(true) : null;
			// With no source beam nothing is built, and the next frame tries again.
			if (!sourceBeam || !sourceBeam.lineRenderer)
			{
				return;
			}
			GameObject beamObject = new GameObject("Echo cart grab beam");
			beamObject.transform.SetParent(transform, false);
			line = beamObject.AddComponent<LineRenderer>();
			// A copy is used so the scrolling offset doesn't change the shared asset.
			material = new Material(sourceBeam.lineRenderer.sharedMaterial);
			line.sharedMaterial = material;
			line.widthCurve = sourceBeam.lineRenderer.widthCurve;
			line.widthMultiplier = sourceBeam.lineRenderer.widthMultiplier;
			line.colorGradient = sourceBeam.lineRenderer.colorGradient;
			line.textureMode = sourceBeam.lineRenderer.textureMode;
			line.alignment = LineAlignment.View;
			line.shadowCastingMode = ShadowCastingMode.Off;
			line.receiveShadows = false;
			line.useWorldSpace = true;
			line.positionCount = 20;
		}
		line.enabled = true;
		Vector3 position = appearance.GripOrigin.position;
		Vector3 cartGripPoint = brain.CartGripPoint;
		for (int i = 0; i < 20; i++)
		{
			// t runs 0 to 1 over 20 points; the sine lift peaks at 0.06 mid-beam and is zero at
			// both ends.
			float t = i / 19f;
			float lift = Mathf.Sin(t * Mathf.PI) * 0.06f;
			line.SetPosition(i, Vector3.Lerp(position, cartGripPoint, t) + Vector3.up * lift);
		}
		if (material)
		{
			material.mainTextureOffset = new Vector2(-Time.time * 5f, 0f);
		}
	}

	private void OnDisable()
	{
		if (line)
		{
			line.enabled = false;
		}
	}

	private void OnDestroy()
	{
		if (material)
		{
			Destroy(material);
		}
		if (line)
		{
			Destroy(line.gameObject);
		}
	}
}
