/*
 * Static event hub that carries combat feedback requests from gameplay code to whatever
 * subscribes. Callers build an immutable Request or SlowMoRequest and raise it. A Request holds
 * hit stop, camera shake and an optional screen flash; a SlowMoRequest holds a target time scale
 * with ease-in, hold and ease-out durations. Subscribers to Requested or SlowMoRequested receive
 * the value. The ShakeAction overloads first ask the resolvers held in ShakeResolvers, which can
 * veto the feedback or, for a Request, replace it. With no subscribers, a raise does nothing.
 */
using System;
using UnityEngine;
using TopDown.Combat;

namespace TopDown.Combat
{
    public static class CombatImpactFeedback
    {
        public static event Action<Request> Requested;
        public static event Action<SlowMoRequest> SlowMoRequested;

        public readonly struct Request
        {
            public readonly float HitStopDuration;
            public readonly float HitStopTimeScale;
            public readonly float ShakeDuration;
            public readonly float ShakeMagnitude;
            public readonly float ScreenFlashDuration;
            public readonly float ScreenFlashAlpha;
            public readonly Color ScreenFlashColor;

            public Request(float hitStopDuration, float hitStopTimeScale, float shakeDuration, float shakeMagnitude, float screenFlashDuration = 0f, float screenFlashAlpha = 0f, Color screenFlashColor = default)
            {
                HitStopDuration = hitStopDuration;
                HitStopTimeScale = hitStopTimeScale;
                ShakeDuration = shakeDuration;
                ShakeMagnitude = shakeMagnitude;
                ScreenFlashDuration = screenFlashDuration;
                ScreenFlashAlpha = screenFlashAlpha;
                // Color's default is transparent black (0,0,0,0). Omitting the argument, or
                // passing that exact value, yields white; any other color, even opaque black, is
                // kept.
                ScreenFlashColor = screenFlashColor == default ? Color.white : screenFlashColor;
            }
        }

        public readonly struct SlowMoRequest
        {
            public readonly float TimeScale;
            public readonly float EaseInDuration;
            public readonly float HoldDuration;
            public readonly float EaseOutDuration;

            public SlowMoRequest(float timeScale, float easeInDuration, float holdDuration, float easeOutDuration)
            {
                TimeScale = timeScale;
                EaseInDuration = easeInDuration;
                HoldDuration = holdDuration;
                EaseOutDuration = easeOutDuration;
            }
        }

        public static void Raise(Request request)
        {
            Requested?.Invoke(request);
        }

        // Overload that gates the feedback on the shake action through
        // the installed ShakeResolver instead of firing it unconditionally.
        public static void Raise(ShakeAction action, Request request)
        {
            var resolver = ShakeResolvers.ShakeResolver;

            if (resolver != null)
            {
                var decision = resolver(action, request);

                // A veto drops the request entirely, so no listener sees it.
                if (decision.Fire == false)
                {
                    return;
                }

                // Listeners receive the resolver's request, not the caller's, so the resolver can
                // change any field before dispatch.
                request = decision.Request;
            }

            Requested?.Invoke(request);
        }

        public static void RaiseSlowMo(SlowMoRequest request)
        {
            SlowMoRequested?.Invoke(request);
        }

        public static void RaiseSlowMo(ShakeAction action, SlowMoRequest request)
        {
            var resolver = ShakeResolvers.SlowMoResolver;

            // Unlike the shake resolver, this one only decides whether to fire; the SlowMoRequest
            // passes through unchanged.
            if (resolver != null && resolver(action) == false)
            {
                return;
            }

            SlowMoRequested?.Invoke(request);
        }
    }
}
