namespace DordaVio.Calibration
{
    /// <summary>
    /// The operation of a <see cref="MathNode"/>.
    /// </summary>
    /// <remarks>
    /// The register operators stand last, as pairs per register: the pop (store the value into the
    /// register) then the push (read the register), register 1 first. Callers step through the
    /// registers by adding 2, so the pairs must stay adjacent and in this order.
    /// </remarks>
    public enum MathOperator
    {
        None,
        Constant,
        Channel,
        LookupTable,

        Plus,
        Subtract,
        Multiply,
        Divide,
        Modulo,
        Negate,

        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,

        And,
        Or,
        Xor,
        Not,

        BitwiseAnd,
        BitwiseOr,
        BitwiseXor,
        BitwiseNot,
        LeftShift,
        RightShift,

        /// <summary>Three operands: the condition, the value when it is non-zero, the value otherwise.</summary>
        If,
        ToNumber,
        DataCast,
        Abs,
        Sqrt,

        /// <summary>Evaluates its operands in order; the value is the last one's.</summary>
        Sequence,

        /// <summary>Reads the channel's own previous output.</summary>
        PushY,

        Source1PriorityRegisterPop1,
        Source1PriorityRegisterPush1,
        Source1PriorityRegisterPop2,
        Source1PriorityRegisterPush2,
        Source1PriorityRegisterPop3,
        Source1PriorityRegisterPush3,
        Source1PriorityRegisterPop4,
        Source1PriorityRegisterPush4,
        Source1PriorityRegisterPop5,
        Source1PriorityRegisterPush5,
        Source1PriorityRegisterPop6,
        Source1PriorityRegisterPush6,
        Source1PriorityRegisterPop7,
        Source1PriorityRegisterPush7,
    }
}
