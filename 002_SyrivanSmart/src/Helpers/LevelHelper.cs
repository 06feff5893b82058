/*
 * Classifies raw level bytes and turns 1-based scene and schedule numbers into level bytes offset
 * from their BsLevel base values.
 */
using Syrivan.BradeFen.Command;
using System;

namespace Syrivan.Smart.Helpers
{
    public static class LevelHelper
    {
        public static LevelType GetLevelType(byte level)
        {
            // The discrete range is tested first; bytes in neither range come back as Unknown
            // rather than throwing.
            if (level <= (byte)BsLevel.LevelMapIndexMax) // Discrete
            {
                return LevelType.Discrete;
            }
            else if ((level >= (byte)BsLevel.SceneIndexMin) && (level <= (byte)BsLevel.SceneIndexMax)) // Scene
            {
                return LevelType.Scene;
            }
            else
            {
                return LevelType.Unknown;
            }
        }

        public static byte GetSceneLevel(byte sceneNumber)
        {
            // Scene 1 maps to SceneIndexMin and scene 16 to SceneIndexMin + 15. Scene numbers of 0
            // or above 16 throw instead of producing a byte outside the scene range.
            if ((sceneNumber >= 1) && (sceneNumber <= 16))
            {
                return (byte)(BsLevel.SceneIndexMin + sceneNumber - 1);
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }
        }

        public static byte GetScheduleLevel(byte scheduleNumber)
        {
            if ((scheduleNumber >= 1) && (scheduleNumber <= 16))
            {
                // 0xD9 is 217, so schedule 1 gives 217 and schedule 16 gives 232.
                return (byte)(BsLevel.ScheduleIndexMin + scheduleNumber - 1);
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }
        }
    }
}
