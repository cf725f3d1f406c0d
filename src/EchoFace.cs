/*
 * Poses a copied set of eye transforms from avatar expression presets. The constructor maps the
 * live rig's transforms through a supplied copy function and clones the reference presets; Apply,
 * called each frame with an index and frame time, eases lids and pupils toward the chosen preset.
 */
using System.Linq;
using System;
using UnityEngine;

namespace RepoEnemyMod;

/// <summary>
/// Displays the SELECTED player avatar's native closed-lid/pupil offsets,
/// easing toward the selected expression without snapping.
/// </summary>
internal sealed class EchoFace
{
    readonly Transform[] lids,scales,pupils,offsets;
    readonly Transform leftLidRoot,rightLidRoot;
    readonly ExpressionSettings[] presets;
    readonly float[] lidAngles=new float[8];float pupilSize=1;
    internal EchoFace(PlayerExpression live,PlayerExpression reference,Func<Transform,Transform> copy)
    {
        leftLidRoot=live.eyelidLeft?copy(live.eyelidLeft.transform):null;rightLidRoot=live.eyelidRight?copy(live.eyelidRight.transform):null;
        lids=new[]{live.leftUpperEyelidRotationX,live.rightUpperEyelidRotationX,live.leftLowerEyelidRotationX,live.rightLowerEyelidRotationX,
            live.leftUpperEyeLidRotationZ,live.rightUpperEyelidRotationZ,live.leftLowerEyelidRotationZ,live.rightLowerEyelidRotationZ}.Select(copy).ToArray();
        scales=new[]{live.eyelidLeftScale,live.eyelidRightScale}.Select(copy).ToArray();
        pupils=new[]{live.pupilLeftScale,live.pupilRightScale}.Select(copy).ToArray();
        offsets=new[]{live.pupilLeftRotationOffset,live.pupilRightRotationOffset}.Select(copy).ToArray();
        // A JSON round trip gives separate ExpressionSettings objects, so later changes to
        // reference's presets are not seen.
        presets=reference.expressions.Select(e=>JsonUtility.FromJson<ExpressionSettings>(JsonUtility.ToJson(e))).ToArray();
    }
    internal void Apply(int expression,float dt)
    {
        if(presets.Length==0)return;
        // Expression 0 hides both lid roots; any other index shows them.
        if(leftLidRoot)leftLidRoot.gameObject.SetActive(expression!=0);
        if(rightLidRoot)rightLidRoot.gameObject.SetActive(expression!=0);
        // With 5 presets, index 9 uses the last and -1 the first.
        var preset=presets[Mathf.Clamp(expression,0,presets.Length-1)];
        var left=preset.leftEye;var right=preset.rightEye;
        var target=new[]{left.upperLidClosedPercent,right.upperLidClosedPercent,left.lowerLidClosedPercent,right.lowerLidClosedPercent,
            left.upperLidAngle,right.upperLidAngle,left.lowerLidAngle,right.lowerLidAngle};
        for(int i=0;i<lids.Length;i++){
            // Lerp clamps its factor, so at 60 fps a frame covers about 20% of the gap and a frame
            // over 1/12 s snaps; entries 0–3 turn on X, 4–7 on Z.
            lidAngles[i]=Mathf.Lerp(lidAngles[i],target[i],dt*12);
            if(lids[i])lids[i].localRotation=i<4?Quaternion.Euler(lidAngles[i],0,0):Quaternion.Euler(0,0,lidAngles[i]);
        }
        foreach(var scale in scales)if(scale)scale.localScale=Vector3.one;
        // Eases toward the eyes' average clamped to 0.2–2, so sizes 3 and 3 aim at 2; the offsets
        // below are set without easing.
        pupilSize=Mathf.Lerp(pupilSize,Mathf.Clamp((left.pupilSize+right.pupilSize)*.5f,.2f,2),dt*10);
        foreach(var pupil in pupils)if(pupil)pupil.localScale=Vector3.one*pupilSize;
        if(offsets[0])offsets[0].localRotation=Quaternion.Euler(left.pupilOffsetRotationX,left.pupilOffsetRotationY,0);
        if(offsets[1])offsets[1].localRotation=Quaternion.Euler(right.pupilOffsetRotationX,right.pupilOffsetRotationY,0);
    }
}
