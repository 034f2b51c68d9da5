// UserSharedBooleanMask中的位
public enum UserSharedBooleanType
{
    /// <summary>
    /// The declared order sets each bit index, so reordering changes the meaning of stored masks.
    /// </summary>
    IsReady,
    WordChosen,
    PaintSubmitted,
    AnswerSubmitted,
    Rated,
}
