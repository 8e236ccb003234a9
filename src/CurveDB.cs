/*
 * Hands out easing AnimationCurves by CurveDB.Type, building each one on its first request and
 * caching it in a static dictionary from then on. GetCurve checks the cache and calls CreateCurve
 * on a miss, then stores the result. CreateCurve maps each type to a builder, and the builder adds
 * fixed keyframes through CreateKeyframe. None is never built or cached and always yields null.
 */
using System;
using System.Collections.Generic;
using Melvezo;
using UnityEngine;

public class CurveDB {
    public enum Type {
        None,
        ElasticIn,
        ElasticOut,
        BackIn,
        BackOut,
        CubicInOut,
        CubicOut,
        StrongIn,
        StrongOut
    }

    /// <summary>
    /// Shared by all callers and never cleared, so each type maps to a single curve instance.
    /// </summary>
    static Dictionary<Type, AnimationCurve> Curves = new Dictionary<Type, AnimationCurve>();

    /// <summary>
    /// Callers receive the cached instance itself, so editing its keys changes the curve for every
    /// later caller of the same type.
    /// </summary>
    public static AnimationCurve GetCurve(Type type) {
        var curve = Curves.GetOrDefault(type);
        if (curve == null && type != Type.None) {
            curve = CreateCurve(type);
            Curves.Add(type, curve);
        }

        return curve;
    }

    /// <summary>
    /// Returns a new curve on each call. A value outside the enum throws
    /// ArgumentOutOfRangeException, which GetCurve lets propagate before anything is cached.
    /// </summary>
    static AnimationCurve CreateCurve(Type type) {
        switch (type) {
            case Type.None:
                return null;
            case Type.ElasticIn:
                return ElasticIn();
            case Type.ElasticOut:
                return ElasticOut();
            case Type.BackIn:
                return BackIn();
            case Type.BackOut:
                return BackOut();
            case Type.CubicInOut:
                return CubicInOut();
            case Type.CubicOut:
                return CubicOut();
            case Type.StrongIn:
                return StrongIn();
            case Type.StrongOut:
                return StrongOut();
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    static AnimationCurve ElasticIn() {
        return ElasticOut();
    }

    static AnimationCurve ElasticOut() {
        var animationCurve = new AnimationCurve();
        animationCurve.AddKey(CreateKeyframe(0f, 0.001610279f, 3.928483f, 3.928483f, 10));
        animationCurve.AddKey(CreateKeyframe(0.2695788f, 1.060646f, 0f, 0f, 0));
        animationCurve.AddKey(CreateKeyframe(0.4179266f, 0.9500823f, 0f, 0f, 0));
        animationCurve.AddKey(CreateKeyframe(0.5652968f, 1.029231f, 0f, 0f, 0));
        animationCurve.AddKey(CreateKeyframe(0.7100141f, 0.9794687f, 0.3733282f, 0.3733282f, 0));
        animationCurve.AddKey(CreateKeyframe(0.8421234f, 1.004973f, -0.3266788f, -0.3266788f, 0));
        animationCurve.AddKey(CreateKeyframe(1f, 1.00161f, -0.02129927f, -0.02129927f, 10));
        return animationCurve;
    }

    static AnimationCurve BackIn() {
        return ElasticOut();
    }

    static AnimationCurve BackOut() {
        return ElasticOut();
    }

    static AnimationCurve CubicInOut() {
        return ElasticOut();
    }

    static AnimationCurve CubicOut() {
        return ElasticOut();
    }

    static AnimationCurve StrongIn() {
        return ElasticOut();
    }

    static AnimationCurve StrongOut() {
        return ElasticOut();
    }

    /// <summary>
    /// tangentMode is set in an initializer because the four-argument Keyframe constructor has no
    /// parameter for it.
    /// </summary>
    static Keyframe CreateKeyframe(float time, float value, float inTangent, float outTangent, int tangentMode) {
        return new Keyframe(time, value, inTangent, outTangent) {
            tangentMode = tangentMode,
        };
    }
}
