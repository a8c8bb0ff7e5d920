#macro START_LIVES 3
#macro GREETING "hello"
enum Dir { Left, Right = 5, Up }
