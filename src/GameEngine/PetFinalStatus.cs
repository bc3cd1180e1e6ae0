using GameEngine_Pet;

namespace GameEngine_Battle
{
    /// <summary>
    /// A pet's stats after every bonus and multiplier. A fresh one is all zero.
    /// </summary>
    public class PetFinalStatus
    {
        public int FinalATK;
        public int FinalMHP;
        public int FinalRHP;
    }

    /// <summary>
    /// Turns a pet's base data into the stats it fights with.
    /// </summary>
    public interface ICalculatePetFinalStatus
    {
        PetFinalStatus Calculate(PetSerializedData_v2 _petData);
    }
}
