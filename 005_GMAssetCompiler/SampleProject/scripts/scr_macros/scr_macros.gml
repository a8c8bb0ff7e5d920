#macro START_LIVES 3
#macro GREETING "hello"
#macro SHOP_NAME "Quokka Emporium"
enum Dir { Left, Right = 5, Up }
