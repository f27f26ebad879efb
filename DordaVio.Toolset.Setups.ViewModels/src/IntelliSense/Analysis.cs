/*
 * Declares two internal enums that name the token kinds and node kinds used for equation text.
 * Their values are numbered implicitly, and EquationToken adds alias members that mark where its
 * punctuation and operator ranges begin and end.
 */
using System;

namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    enum EquationToken
    {
        WhiteSpace,

        /// <summary>
        /// PunctuationBegin is 1, and the next member aliases it, so both names stand for the open
        /// bracket; with PuntuationEnd the range covers the values 1 through 5.
        /// </summary>
        PunctuationBegin,
        
        PunctuationOpenBracket = PunctuationBegin,

        PunctuationCloseBracket,

        PunctuationComma,

        SpecialFunctionStart,

        SpecialFunctionEnd,

        /// <summary>
        /// PuntuationEnd equals SpecialFunctionEnd (5), so the special-function brackets fall
        /// inside the punctuation range, while ChannelStart (6) and ChannelEnd (7) fall in neither
        /// range.
        /// </summary>
        PuntuationEnd = SpecialFunctionEnd,

        ChannelStart,

        ChannelEnd,

        /// <summary>
        /// OperatorsBegin is 8 and aliases OperatorPlus, and the operator range runs through
        /// OperatorsEnd at 27.
        /// </summary>
        OperatorsBegin,

        OperatorPlus = OperatorsBegin,

        OperatorMinus,

        OperatorStar,

        OperatorSlash,

        OperatorLogicalNot,

        OperatorTilde,

        OperatorEqual,

        OperatorNotEqual,

        OperatorGreaterThen,

        OperatorLessThen,

        OperatorGreaterThenOrEqual,

        OperatorLessThenOrEqual,

        OperatorShiftRight,

        OperatorShiftLeft,

        OperatorBitAnd,

        OperatorBitExclusiveOr,

        OperatorBitInclusiveOr,

        OperatorLogicalAnd,

        OperatorLogicalExclusiveOr,

        OperatorLogicalInclusiveOr,

        OperatorsEnd = OperatorLogicalInclusiveOr,

        /// <summary>
        /// Numbering resumes after the OperatorsEnd alias, so ChannelName is 28 and does not
        /// collide with it; a member inserted inside a range shifts every later value.
        /// </summary>
        ChannelName,
        
        SpecialFunctionConstant,
        
        SpecialFunctionLut,
        
        SpecialFunctionReference,
        
        Function,
        
        FunctionChoose,
        
        UnknownFunction,

        DecimalNumber,
        
        HexNumber,

        RegisterStart,
        
        Register,

        SemiColon,
        
        UnknownSymbol,
    }

    /// <summary>
    /// Node kinds are numbered from zero with no aliases, so each name has its own value, and
    /// reordering the members changes those values.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    enum NodeType
    {
        Equation,

        Expression,

        Number,

        LogicalInclusiveOrExpression,

        LogicalExclusiveOrExpression,

        LogicalAndExpression,

        BitInclusiveOrExpression,

        BitExclusiveOrExpression,

        BitAndExpression,

        CompareExpression,

        EqualEexpression,

        ShiftExpression,

        AdditiveExpression,

        MultiplicativeExpression,

        SignExpression,

        LogicalNotExpression,

        BitNotExpression,

        OpenBracket,

        CloseBracket,

        ChannelReference,
        
        ChannelStart,

        ChannelEnd,

        ChannelName,

        UnknownIdentifier,

        UnknownSymbol,

        Function,

        FunctionStart,

        FunctionEnd,

        FunctionParameter,

        FunctionParameterSeparator,

        FunctionParameterList,

        SpecialFunction,

        SpecialFunctionReference,

        ChooseFunction,

        Register,
    }
}
